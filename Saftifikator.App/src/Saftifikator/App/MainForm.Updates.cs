/*
 * Handles updates. CheckUpdatesAsync asks UpdateService for a new version; when one is downloaded
 * and ready, it stores it in _readyUpdate and shows the bar with its button. ApplyUpdate hands
 * that update to the service and closes the form, with _closingForUpdate marking the close as one
 * made for the update. A check that finishes after that close, or after the form is disposed,
 * changes nothing on screen.
 */
using Saftifikator.Core;
using Saftifikator.Core.Update;
using System.Drawing;
using System.Linq;

namespace Saftifikator.App;

/// <summary>
/// Updates: the strip above the status line, the check for a new version and the install.
/// </summary>
public sealed partial class MainForm
{
    private readonly UpdateService _updates = new();
    private UpdateInfo? _readyUpdate;          // a downloaded, verified update waiting for a click
    /// <summary>
    /// Set only after Apply succeeds; StartAsync and CheckUpdatesAsync both read it.
    /// </summary>
    private bool _closingForUpdate;
    private readonly Panel _updateBar = new() { Dock = DockStyle.Bottom, Height = 34, Visible = false,
        BackColor = Color.FromArgb(0xDD, 0xF1, 0xE4), Padding = new Padding(10, 3, 8, 3) };
    private readonly Label _updateText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Green, AutoEllipsis = true };

    private void BuildUpdateBar()
    {
        var update = Btn("Обнови сега", (_, _) => ApplyUpdate());
        update.Dock = DockStyle.Right;
        update.Margin = Padding.Empty;
        _updateBar.Controls.Add(_updateText);
        // The button is added after the Fill label, so it docks to the right first.
        // CheckUpdatesAsync later finds it as the first Button in the bar.
        _updateBar.Controls.Add(update);
    }

    private void ApplyUpdate()
    {
        if (_readyUpdate is null) return;
        // Apply comes before the flag and Close, so when Apply throws, the form stays open and
        // shows a warning.
        try { _updates.Apply(_readyUpdate); _closingForUpdate = true; Close(); }
        catch (Exception e) { Notify(AppLog.Friendly(e, "Обновяването не тръгна"), warning: true); }
    }

    private async Task CheckUpdatesAsync(bool byUser)
    {
        // Only a check started by the user shows the busy text and wait cursor; the check at
        // startup stays silent.
        if (byUser) { _busy.Text = "Проверявам за нова версия…"; UseWaitCursor = true; }
        UpdateInfo? info;
        // The finally restores the busy text and cursor even when the service throws; the
        // exception then goes on to the caller.
        try { info = await Task.Run(() => _updates.CheckAsync(byUser)); }
        finally { if (byUser) { _busy.Text = ""; UseWaitCursor = false; } }

        if (IsDisposed || _closingForUpdate) return;
        // A ready update shows the bar with the button, and the text changes when the last apply
        // failed. A version without a ready download shows only its message and hides the button.
        if (info is not null && info.Ready)
        {
            _readyUpdate = info;
            _updateText.Text = _updates.LastApplyFailed
                ? $"Версия {info.Version} е свалена, но не се сложи — програмата беше отворена и на друго място. Затворете другите ѝ прозорци и натиснете „Обнови сега“."
                : $"Версия {info.Version} е свалена и ще се сложи сама при следващото пускане на програмата.";
            _updateBar.Visible = true;
            _updateBar.Controls.OfType<Button>().First().Visible = true;
        }
        else if (info?.Version is not null)
        {
            _updateText.Text = info.Message;
            _updateBar.Visible = true;
            _updateBar.Controls.OfType<Button>().First().Visible = false;
        }
        // A user check always reports the service message in a dialog, even when the bar also
        // shows it.
        if (byUser && info is not null) Notify(info.Message, warning: false);
    }
}
