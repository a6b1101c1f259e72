/*
 * Builds and fills the licence tab, where a LicenseStatus supplies the headline, detail and facts
 * text, and buttons activate a number, renew now or check for updates. FillLicenseTab is the only
 * method that writes these labels, and RefreshLicense is what calls it. ActivateAsync and
 * RenewNowAsync each run inside RunAsync, so a failing service call becomes a warning dialog
 * instead of an escaping exception. Each calls RefreshLicense after its service call, so the tab
 * and the status bar show the new state before the confirmation appears.
 */
using System.Drawing;
using Saftifikator.Core;
using Saftifikator.Core.Licensing;
using Zalvavia.Licensing;

namespace Saftifikator.App;

public sealed partial class MainForm
{
    // ================================================================================
    // tab "За програмата" — license status, activation, contact.

    private TabPage? _tabLicense;
    private readonly Label _licHeadline = new() { Dock = DockStyle.Top, AutoSize = true,
        Font = new Font("Segoe UI Semibold", 12f), Padding = new Padding(0, 0, 0, 6), MaximumSize = new Size(1060, 0) };
    private readonly Label _licDetail = new() { Dock = DockStyle.Top, AutoSize = true,
        Padding = new Padding(0, 0, 0, 12), MaximumSize = new Size(1060, 0) };
    private readonly Label _licFacts = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 14) };
    /// <summary>
    /// Upper casing means the number reaches ActivateAsync in capitals; ActivateAsync only trims it
    /// before passing it on.
    /// </summary>
    private readonly TextBox _licNumber = new() { Width = 220, CharacterCasing = CharacterCasing.Upper,
        PlaceholderText = "SFT1-XXXX-XXXX" };
    private readonly Label _licFooter = new() { Dock = DockStyle.Top, AutoSize = true,
        ForeColor = Color.DimGray, Padding = new Padding(0, 14, 0, 0) };

    private TabPage BuildLicenseTab()
    {
        _tabLicense = Page("За програмата",
            _licHeadline, _licDetail, _licFacts,
            Row(new Label { Text = "Номер на лиценза:" }, _licNumber,
                Btn("Активирай", async (_, _) => await ActivateAsync(), primary: true),
                Btn("Провери сега", async (_, _) => await RenewNowAsync())),
            Hint("Активирането иска интернет веднъж. После лицензът се подновява сам при пускане на програмата. "
                + "Лицензът спира единствено записа на нов SAF-T файл; проверките и вашите данни остават достъпни винаги."),
            Row(Btn("Провери за нова версия", async (_, _) => await CheckUpdatesAsync(byUser: true))),
            Hint("Програмата се обновява сама: при пускане проверява за нова версия, сваля я, докато работите, "
                + "и я слага при следващото пускане. Сваленото се приема само ако е подписано от КУРТАКОВ ТРЕЙД ООД."),
            _licFooter);
        // Name, not Text, is the stable key: RunShotsAsync builds screenshot file names from it,
        // and this sixth tab becomes "6-licenz.png".
        _tabLicense.Name = "licenz";
        return _tabLicense;
    }

    private void FillLicenseTab(LicenseStatus s)
    {
        _licHeadline.Text = s.Headline;
        // The warning level takes precedence over activation, so an activated licence at Warning
        // or above still shows amber rather than green.
        _licHeadline.ForeColor = s.Level >= LicenseLevel.Warning ? Amber : s.IsActivated ? Green : Petrol;
        _licDetail.Text = s.Detail ?? "";

        var lines = new List<string>();
        if (s.IsActivated)
        {
            // A null LicenseNo is formatted as an empty string, so the number line is still
            // written for an activated licence.
            lines.Add($"Номер: {LicenseNumber.Format(s.LicenseNo ?? "")}");
            lines.Add($"Клиент: {s.ClientName}   ЕИК {s.ClientEik}");
            if (s.PaidUntil is { } paid) lines.Add($"Платен до: {LicenseLadder.D(paid)}");
            lines.Add($"Потвърден от сървъра до: {LicenseLadder.D(s.End)} (подновява се сам при връзка с интернет)");
        }
        var note = _license.LastRenewMessage;
        // The last renewal message is shown whether or not the licence is activated, and only when
        // it is non-empty.
        if (note is { Length: > 0 }) lines.Add("Последна проверка: " + note);
        _licFacts.Text = string.Join(Environment.NewLine, lines);
        // The footer carries the version, the installation id and the log folder, and is rebuilt
        // on every fill, so it follows any change in InstallId.
        _licFooter.Text = $"Сафтификатор {SaftifikatorProduct.Version}   ·   КУРТАКОВ ТРЕЙД ООД   "
            + $"·   тел. 0700 000 000   ·   office@zalvavia.example\nИнсталация: {_license.InstallId}   ·   Лог: {AppPaths.Logs}";
    }

    private async Task ActivateAsync()
    {
        var number = _licNumber.Text.Trim();
        // An empty number stops here, before the busy state is set or the service is called.
        if (number.Length == 0) { Notify("Въведете номера на лиценза (SFT1-XXXX-XXXX)."); return; }
        await RunAsync("Активирам лиценза…", async () =>
        {
            await _license.ActivateAsync(number);
            RefreshLicense();
            Notify("Лицензът е активиран.");
        });
    }

    private async Task RenewNowAsync()
    {
        await RunAsync("Проверявам лиценза на сървъра…", async () =>
        {
            var message = await _license.RenewAsync(byUser: true);
            RefreshLicense();
            // A non-null message from RenewAsync is shown as a warning; null means the server
            // confirmed the licence and a fixed text is shown instead.
            Notify(message ?? "Лицензът е потвърден от сървъра.", warning: message is not null);
        });
    }
}
