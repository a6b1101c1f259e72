/*
 * Shows the installer's single welcome window, in Bulgarian. It offers a folder field with a
 * browse button, desktop-shortcut and launch options, a status line, and Install and Close
 * buttons, all in auto-sizing layout panels. The captions come from Installer state read once, in
 * the constructor: the payload version, any existing installation, the suggested folder and
 * whether installing is possible. Install runs Installer.Install on a background task and passes
 * progress text back to the status label. On success the window may launch the program and then
 * closes; on failure it logs the error, shows the message and re-enables the inputs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Saftifikator.Setup
{
    /// <summary>Малък "уелкам" прозорец - само Български.</summary>
    internal sealed class SetupForm : Form
    {
        private static readonly Color Petrol = Color.FromArgb(23, 50, 58);
        private readonly TextBox _dir = new TextBox { Width = 430 };
        private readonly CheckBox _desktop = new CheckBox { Text = "Пряк път на работния плот", AutoSize = true, Checked = true };
        private readonly CheckBox _launch = new CheckBox { Text = "Пусни програмата след инсталирането", AutoSize = true, Checked = true };
        /// <summary>
        /// A MaximumSize height of 0 means no height limit, so long status text wraps at 560 pixels
        /// and grows downward.
        /// </summary>
        private readonly Label _status = new Label { AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(560, 0) };
        private readonly Button _install = new Button { Text = "Инсталирай", AutoSize = true, Padding = new Padding(14, 5, 14, 5) };
        private readonly Button _close = new Button { Text = "Затвори", AutoSize = true, Padding = new Padding(14, 5, 14, 5) };
        private readonly Button _browse = new Button { Text = "Смени…", AutoSize = true, Padding = new Padding(8, 2, 8, 2) };

        public SetupForm()
        {
            SuspendLayout();
            // Scaling is measured against a 96 DPI baseline, so the whole layout scales on
            // high-DPI screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9.75F);

            string ver = Installer.PayloadVersion ?? "";
            Text = "Инсталиране на Сафтификатор " + ver;
            // If the icon cannot be extracted, the error is swallowed and the window keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // The form sizes itself to the body and header, which is why no explicit Size is set.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.FromArgb(246, 245, 240);

            var header = new Label
            {
                Text = "Сафтификатор " + ver,
                Dock = DockStyle.Top, Height = 54, ForeColor = Color.White, BackColor = Petrol,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0),
                Font = new Font("Segoe UI Semibold", 14F),
            };

            string installedDir = Installer.InstalledDir;
            string installedVer = Installer.InstalledVersion;
            // A non-null installed folder switches to the "will be replaced" text, and "?" stands
            // in for an empty installed version.
            var lead = new Label
            {
                Text = "SAF-T файл за НАП направо от базата на Microinvest Делта Про.\n" +
                       (installedDir != null
                           ? "На този компютър вече има версия " + (string.IsNullOrEmpty(installedVer) ? "?" : installedVer) + " — ще бъде заменена. Лицензът, профилите на фирмите и настройките се запазват."
                           : "Инсталира се в общата папка на програмите ни и не иска права на администратор."),
                AutoSize = true, MaximumSize = new Size(560, 0),
                Margin = new Padding(0, 0, 0, 12),
            };

            _dir.Text = Installer.SuggestedDir;
            var dirRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            _dir.Margin = new Padding(0, 3, 8, 0);
            dirRow.Controls.Add(_dir);
            dirRow.Controls.Add(_browse);

            var actions = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill, Margin = new Padding(0, 14, 0, 0),
            };
            // With RightToLeft flow, Close is added first so it sits at the right edge, with
            // Install to its left.
            actions.Controls.Add(_close);
            actions.Controls.Add(_install);
            _install.Font = new Font(Font, FontStyle.Bold);

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
                Padding = new Padding(18, 16, 18, 16),
            };
            body.Controls.Add(lead);
            body.Controls.Add(new Label { Text = "Папка:", AutoSize = true, Margin = new Padding(0, 0, 0, 2) });
            body.Controls.Add(dirRow);
            body.Controls.Add(_desktop);
            body.Controls.Add(_launch);
            _status.Margin = new Padding(0, 12, 0, 0);
            body.Controls.Add(_status);
            body.Controls.Add(actions);

            // Docking is applied from the last-added control, so adding header after body docks
            // the header at the top first and lets body fill what is left below it.
            Controls.Add(body);
            Controls.Add(header);

            // Enter triggers Install and Escape triggers Close.
            AcceptButton = _install;
            CancelButton = _close;

            _browse.Click += (s, e) =>
            {
                // The dialog opens at the current path, and a "Saftifikator" subfolder is appended
                // to the choice, so picking C:\Apps gives C:\Apps\Saftifikator.
                using (var dlg = new FolderBrowserDialog { Description = "Папка за Сафтификатор", SelectedPath = _dir.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK) _dir.Text = Path.Combine(dlg.SelectedPath, "Saftifikator");
            };
            _close.Click += (s, e) => Close();
            // While the install runs Close is disabled, and Escape or the title bar's close button
            // cannot close the window either.
            FormClosing += (s, e) => e.Cancel |= e.CloseReason == CloseReason.UserClosing && !_close.Enabled;
            _install.Click += async (s, e) => await InstallAsync();

            // A missing payload outranks any other reason; any non-null reason is shown in red and
            // leaves Install disabled for good.
            string unsuppReason = !Installer.HasPayload ? "Този инсталатор няма вградена програма." : Installer.UnsupportedReason;
            if (unsuppReason != null) { _status.Text = unsuppReason; _status.ForeColor = Color.Firebrick; _install.Enabled = false; }

            ResumeLayout(true);
        }

        private async Task InstallAsync()
        {
            string dir = _dir.Text.Trim();
            // Trim makes a whitespace-only path count as empty.
            if (dir.Length == 0) { _status.Text = "Изберете папка."; return; }
            // The checkbox is read here on the UI thread because the background task must not
            // touch controls.
            bool desktop = _desktop.Checked;

            // Inputs and Close stay disabled for the whole await, so a second click or a folder
            // change cannot start a parallel install, and the window cannot close mid-install.
            _install.Enabled = _close.Enabled = _browse.Enabled = _dir.Enabled = _desktop.Enabled = _launch.Enabled = false;
            _status.ForeColor = Color.DimGray;
            UseWaitCursor = true;
            try
            {
                // BeginInvoke queues each progress string on the UI thread without blocking the
                // worker.
                await Task.Run(() => Installer.Install(dir, desktop, s => BeginInvoke(new Action(() => _status.Text = s))));
                _status.ForeColor = Color.FromArgb(11, 107, 83);
                _status.Text = "Сафтификатор е инсталиран.";
                // The launch checkbox stays disabled during the install, so its value is the one
                // the user chose before clicking.
                if (_launch.Checked) Installer.Launch(dir);
                // Close is re-enabled first because Close() reports UserClosing, and the
                // FormClosing handler would otherwise cancel it.
                _close.Enabled = true;
                Close();
            }
            catch (Exception ex)
            {
                Installer.Log("ГРЕШКА: " + ex);
                _status.ForeColor = Color.Firebrick;
                _status.Text = ex.Message + "  (подробности: " + Installer.LogPath + ")";
                // Everything is enabled again, so the user can change the folder and retry or
                // close the window.
                _install.Enabled = _close.Enabled = _browse.Enabled = _dir.Enabled = _desktop.Enabled = _launch.Enabled = true;
            }
            finally { UseWaitCursor = false; }
        }
    }
}
