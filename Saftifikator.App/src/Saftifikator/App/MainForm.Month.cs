/*
 * Runs the month workflow. The user picks a period, CheckAsync builds a MonthResult through the
 * service, ShowResult renders its controls and open issues, and SaveAsync writes the file and
 * validates it against the schema. Every edit of the period goes through SetPeriod, which keeps it
 * between FirstPeriod and the current month; PeriodChanged drops a result built for another month.
 * _result is the state shared with the other tabs: ShowResult, SaveAsync, ExportIssues and the
 * partners tab all read it. _xsdErrors keeps the schema errors of the last save for the exported
 * workbook until ShowResult resets it.
 */
using Saftifikator.Core;
using Saftifikator.Core.Export;
using Saftifikator.Core.Nomenclature;
using Saftifikator.Core.Profile;
using System.Drawing;

namespace Saftifikator.App;

public sealed partial class MainForm
{
    // ================================================================================
    // months

    private static readonly string[] MonthNames =
    {
        "януари", "февруари", "март", "април", "май", "юни", "юли",
        "август", "септември", "октомври", "ноември", "декември"
    };

    /// <summary>
    /// The controls: every row compares a number in the file with Делта Про's own,
    /// and the difference column shows where they part.
    /// </summary>
    private ListView _controls = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
        HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle };

    /// <summary>Things the user still has to type in — the file can be refused for each of them.</summary>
    private ListBox _issues = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle,
        HorizontalScrollbar = true, IntegralHeight = false };
    /// <summary>
    /// Header of the issues list; ShowResult and SaveAsync both rewrite its text and colour.
    /// </summary>
    private Label _issuesTitle = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Segoe UI Semibold", 9.75f) };

    private TextBox _outFolder = new() { Width = 520, ReadOnly = true };
    private Label _summary = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 8) };
    private Label _saved = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 8),
        Font = new Font("Segoe UI Semibold", 9.75f), MaximumSize = new Size(1060, 0) };
    /// <summary>
    /// Assigned in BuildMonthTab. ShowResult sets Enabled on it unconditionally, so ShowResult may
    /// only run once the month tab has been built.
    /// </summary>
    private Button _saveButton = null!;
    private Button _exportButton = null!;
    /// <summary>
    /// Holds the schema errors of the last save and is reset by ShowResult, so an export carries
    /// them only until the next check, period change or profile save.
    /// </summary>
    private List<string> _xsdErrors = new();

    private readonly ComboBox _month = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    /// <summary>
    /// FirstPeriod is static, so it is already initialised when this instance field is built, even
    /// though it is declared further down. SetPeriod then narrows Maximum to the current year.
    /// </summary>
    private readonly NumericUpDown _year = new() { Minimum = FirstPeriod.Year, Maximum = 2100, Width = 70 };
    private readonly Label _periodHint = new() { ForeColor = Color.DimGray };

    // The first month a file can be built for.
    private static readonly DateTime FirstPeriod = new(2026, 1, 1);
    /// <summary>
    /// Re-entry guard. It is true while SetPeriod writes the year and month, whose change events
    /// would otherwise call SetPeriod again from inside itself.
    /// </summary>
    private bool _settingPeriod;

    private TabPage BuildMonthTab()
    {
        // Converts a width designed at 96 dpi to the form's scale; at a factor of 1.5, 420 becomes
        // 630.
        int ScaledWidth(int at96) => (int)(at96 * AutoScaleFactor.Width); // Mono has no LogicalToDeviceUnits

        _month.Items.AddRange(MonthNames);
        _saveButton = Btn("Запиши файла", async (_, _) => await SaveAsync());
        _saveButton.Enabled = false;

        // Opens on the previous month; SetPeriod pulls it up to FirstPeriod when the previous
        // month lies before it.
        var prev = DateTime.Today.AddMonths(-1);
        SetPeriod(prev.Year, prev.Month);
        // The handlers are attached after the first SetPeriod, so that initial call raises no edit
        // events; later programmatic writes are covered by _settingPeriod.
        _month.SelectedIndexChanged += (_, _) => OnPeriodEdited();
        _year.ValueChanged += (_, _) => OnPeriodEdited();
        var back = Btn("◀", (_, _) => StepPeriod(-1));
        var fwd = Btn("▶", (_, _) => StepPeriod(+1));
        back.Margin = new Padding(0, 0, 4, 0);
        _month.Margin = new Padding(0, 3, 4, 0);
        _year.Margin = new Padding(0, 3, 4, 0);

        _controls.Columns.Add("", ScaledWidth(34));
        _controls.Columns.Add("Проверка срещу Делта Про", ScaledWidth(420));
        _controls.Columns.Add("В файла", ScaledWidth(140), HorizontalAlignment.Right);
        _controls.Columns.Add("В Делта Про", ScaledWidth(140), HorizontalAlignment.Right);
        _controls.Columns.Add("Разлика", ScaledWidth(120), HorizontalAlignment.Right);
        // Column 1 takes whatever width is left after the four fixed columns and a 4-pixel margin,
        // all scaled. At scale 1 with a client width of 1000, that is 1000−34−140−140−120−4 = 562.
        // It changes only when more than 200 scaled pixels are left, so a narrow window keeps the
        // last width.
        _controls.SizeChanged += (_, _) =>
        {
            var rest = _controls.ClientSize.Width - _controls.Columns[0].Width - _controls.Columns[2].Width
                       - _controls.Columns[3].Width - _controls.Columns[4].Width - ScaledWidth(4);
            if (rest > ScaledWidth(200)) _controls.Columns[1].Width = rest;
        };

        // The two lists share the tab; the bar between them moves with the window height.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Paper };
        split.SizeChanged += (_, _) =>
        {
            // Below 160 pixels of height the splitter is left where it is.
            if (split.Height < 160) return;
            // 380 px at 96 dpi to the list of controls, at most three quarters of the height;
            // the rest to the things left unfinished.
            var want = Math.Min((int)(380 * AutoScaleFactor.Height), split.Height * 3 / 4);
            // Panel1MinSize puts a floor under the distance. The catch keeps an early layout pass
            // from throwing out of the SizeChanged handler.
            try { split.SplitterDistance = Math.Max(split.Panel1MinSize, want); }
            catch (InvalidOperationException) { /* panels not yet sized */ }
        };
        split.Panel1.Controls.Add(_controls);
        _exportButton = Btn("Експорт в Excel", (_, _) => ExportIssues());
        _exportButton.Dock = DockStyle.Right;
        _exportButton.Margin = Padding.Empty;
        _exportButton.Enabled = false;   // there is nothing to export before a check has run
        _issuesTitle.Dock = DockStyle.Fill;
        var issuesHeader = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(0, 2, 0, 4) };
        issuesHeader.Controls.Add(_issuesTitle);
        // The button is added after the Fill title; docking runs in reverse add order, so the
        // button takes its right-hand strip first and the title fills the rest.
        issuesHeader.Controls.Add(_exportButton);
        // The list is added before its header for the same reason: the Top-docked header gets its
        // strip first, and the Fill list gets what remains.
        split.Panel2.Controls.Add(_issues);
        split.Panel2.Controls.Add(issuesHeader);

        var page = Page("Месец",
            Row(new Label { Text = "Месец:" }, back, _month, _year, fwd,
                Btn("Провери", async (_, _) => await CheckAsync(), primary: true),
                _saveButton, _periodHint),
            Row(new Label { Text = "Папка за файла:" }, _outFolder,
                Btn("Смени…", (_, _) => ChooseFolder()),
                Btn("Отвори папката", (_, _) => OpenFolder())),
            Hint("„Провери“ чете месеца от Делта Про (само четене), сглобява файла и го сверява с оборотната ведомост и двата ДДС дневника на самата Делта. "
               + "„Запиши файла“ го записва в подпапка с ЕИК на фирмата и го проверява по схемата на НАП."),
            _summary, _saved,
            split);
        // The name is used for the screenshot file of this first tab, "1-mesec.png".
        page.Name = "mesec";
        return page;
    }

    /// <summary>Sets the month and year fields within the allowed range; no event handler loop.</summary>
    private void SetPeriod(int year, int month)
    {
        // The first day of the current month, so every comparison below is month against month.
        var today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Clamping the year to 1..9998 and the month to 1..12 keeps the DateTime constructor from
        // throwing on typed or stepped values; month 13 becomes 12.
        var wanted = new DateTime(Math.Clamp(year, 1, 9998), Math.Clamp(month, 1, 12), 1);
        if (wanted < FirstPeriod) wanted = FirstPeriod;
        // A future month collapses to the current one, which PeriodChanged then marks as a trial.
        if (wanted > today) wanted = today;

        _settingPeriod = true;
        try
        {
            // Maximum is set before Value, because NumericUpDown throws when Value is outside its
            // range. Max with FirstPeriod.Year keeps Maximum from going below Minimum.
            _year.Maximum = Math.Max(today.Year, FirstPeriod.Year);
            _year.Value = wanted.Year;
            _month.SelectedIndex = wanted.Month - 1;
        }
        finally { _settingPeriod = false; }
        // Runs after the guard is cleared, once for each SetPeriod call, whether or not the period
        // actually moved.
        PeriodChanged();
    }

    /// <summary>Whatever the user types into either field has to be legal before it becomes the month being built.</summary>
    private void OnPeriodEdited()
    {
        // SelectedIndex is −1 while the combo has no selection, and nothing happens then.
        // Otherwise the pair goes back through SetPeriod, so a year beyond the current month snaps
        // back to it.
        if (_settingPeriod || _month.SelectedIndex < 0) return;
        SetPeriod((int)_year.Value, _month.SelectedIndex + 1);
    }

    private void StepPeriod(int months)
    {
        // AddMonths carries the year, so stepping forward from December gives January of the next
        // year. SetPeriod then clamps the result, so ▶ on the current month leaves it in place.
        var d = new DateTime((int)_year.Value, _month.SelectedIndex + 1, 1).AddMonths(months);
        SetPeriod(d.Year, d.Month);
    }

    /// <summary>Says when the chosen month has to reach НАП, so the deadline is never a surprise.</summary>
    private void PeriodChanged()
    {
        var year = (int)_year.Value;
        var month = _month.SelectedIndex + 1;
        var today = DateTime.Today;

        // The current month gets no deadline, only the trial notice.
        if (year == today.Year && month == today.Month)
        {
            _periodHint.Text = "Месецът не е приключил — файлът е само за проба.";
            _periodHint.ForeColor = Amber;
        }
        else
        {
            var deadline = Deadlines.Monthly(year, month);
            // TimeSpan.Days drops any fraction of a day; a negative count means the deadline has
            // passed.
            var left = (deadline - today).Days;
            _periodHint.Text = $"Срок за подаване: {deadline:dd.MM.yyyy}" + left switch
            {
                >= 0 => left == 1 ? " (остава 1 ден)" : left == 0 ? " (днес)" : $" (остават {left} дни)",
                _ => " (изтекъл)"
            };
            // Amber appears only in the last week: 7 days left is amber, 8 is grey, and a passed
            // deadline is grey with "(изтекъл)".
            _periodHint.ForeColor = left is >= 0 and <= 7 ? Amber : Color.DimGray;
        }

        // A file built for another month is no longer the one described on screen.
        if (_result is not null && (_result.Year != year || _result.Month != month))
        {
            // The save message belongs to the dropped result, so it is cleared with it.
            _result = null;
            _saved.Text = "";
            ShowResult();
        }
    }

    private async Task CheckAsync()
    {
        // With no connection the user is taken to the connection tab, and nothing is read.
        if (!HasConn) { Notify("Първо избери базата в раздел „Връзка“."); _tabs.SelectedTab = _tabConnection; return; }
        // The period is read before any await, so the work uses the month shown at the click;
        // RunAsync keeps the tabs disabled meanwhile.
        var year = (int)_year.Value;
        var month = _month.SelectedIndex + 1;

        await RunAsync($"Чета {MonthNames[month - 1]} {year} от Делта Про…", async () =>
        {
            // The saved profile is read afresh, so what was saved in the other tabs counts.
            var conn = Conn();
            // With no profile path (no database opened) the profile in memory is used; otherwise
            // the file is loaded again on a pool thread.
            var profile = _profilePath is null ? _profile : await Task.Run(() => ClientProfile.Load(_profilePath));
            var vatFiles = _settings.EffectiveVatFilesFolder;

            // BuildMonth runs on a pool thread, and its result is assigned to _result back on the
            // UI thread after the await.
            _result = await Task.Run(() => _service.BuildMonth(conn, profile, year, month, vatFiles));
            _saved.Text = "";
            ShowResult();
            // The partners tab is rebuilt from the same result, so both tabs describe the same
            // check.
            FillPartners();
        });
    }

    private void ShowResult()
    {
        // Both lists are cleared and both buttons follow _result, so a null result leaves an empty
        // tab with Save and Export disabled.
        _controls.Items.Clear();
        _issues.Items.Clear();
        _saveButton.Enabled = _result is not null;
        _exportButton.Enabled = _result is not null;
        // A new list is assigned instead of clearing the old one, which may be the error list
        // SaveAsync took from the save result.
        _xsdErrors = new List<string>();

        if (_result is null)
        {
            _summary.Text = "";
            _issuesTitle.Text = "";
            return;
        }

        var f = _result.File;
        // One line of counts from the built file; VatFilesNote, when present, is added on a second
        // line.
        _summary.Text = $"{MonthNames[_result.Month - 1]} {_result.Year}: {f.Accounts.Count} сметки, "
            + $"{f.Customers.Count} клиенти, {f.Suppliers.Count} доставчици, {f.Transactions.Count} контировки, "
            + $"{f.SalesInvoices.Count} документа за продажби, {f.PurchaseInvoices.Count} за покупки, {f.Payments.Count} плащания."
            + (_result.VatFilesNote is null ? "" : "\n" + _result.VatFilesNote);

        foreach (var c in _result.Controls)
        {
            // ✓ and ✗ (U+2713, U+2717) mark each row; the whole row takes the item's colour.
            var item = new ListViewItem(c.Ok ? "✓" : "✗") { ForeColor = c.Ok ? Green : Color.Firebrick,
                UseItemStyleForSubItems = true };
            item.SubItems.Add(c.What);
            item.SubItems.Add(c.Ours.ToString("N2"));
            item.SubItems.Add(c.Delta.ToString("N2"));
            // A zero difference is left blank so that only the real differences stand out in the
            // last column.
            item.SubItems.Add(c.Diff == 0 ? "" : c.Diff.ToString("N2"));
            if (!c.Ok) item.BackColor = AmberBack;
            _controls.Items.Add(item);
        }

        var issues = _result.Issues;
        // The title states the count, for example "За попълване (3)", and turns amber; with no
        // issues it turns green.
        _issuesTitle.Text = issues.Count == 0 ? "Няма нищо за попълване."
            : $"За попълване ({issues.Count}) — файлът може да бъде отхвърлен, докато ги има:";
        _issuesTitle.ForeColor = issues.Count == 0 ? Green : Amber;
        foreach (var i in issues) _issues.Items.Add(i);
    }

    private async Task SaveAsync()
    {
        // Nothing to save without a checked month.
        if (_result is null) return;

        var issues = _result.Issues.Count;
        // There are two separate confirmations, one for failed controls and one for open issues.
        // Declining either stops before any licence or file work. In an unattended run Confirm
        // always answers yes.
        if (!_result.ControlsOk && !Confirm(
                "Има разлика между файла и справките на Делта Про. Това обикновено значи грешка в данните или в програмата.\n\nДа запиша ли файла въпреки това?"))
            return;

        if (issues > 0 && !Confirm(
                $"Има {issues} неща за попълване (вижте списъка). НАП може да отхвърли файла, докато ги има.\n\nДа запиша ли файла въпреки това?"))
            return;

        // A trial installation is registered with the licence server before its file is saved.
        if (_license.Status.NeedsRegistration)
            await RunAsync("Регистрирам пробната инсталация в лицензния сървър…",
                async () => await _license.RegisterDemoAsync(true));

        // The licence is checked only when the file is saved; the checks stay available without it.
        var license = _license.Status;
        // A licence at warning level that can still generate is reported once before saving. A
        // licence that cannot generate gets no notice here; a refusal is handled when SaveMonthly
        // returns Refused.
        if (license.ShowWarning && license.CanGenerate)
            Notify(license.Headline + (license.Detail is null ? "" : "\n\n" + license.Detail), warning: true);

        await RunAsync("Записвам и проверявам по схемата на НАП…", async () =>
        {
            var folder = _settings.EffectiveOutputFolder;
            // SaveMonthly runs on a pool thread with the output folder read on the UI thread.
            var r = await Task.Run(() => _service.SaveMonthly(_result, folder));
            // A refused save writes nothing, marks the save line red and switches to the licence
            // tab.
            if (r.Refused is not null)
            {
                _saved.ForeColor = Color.Firebrick;
                _saved.Text = "Файлът не е записан: лицензът е изтекъл.";
                Notify(r.Refused, warning: true);
                _tabs.SelectedTab = _tabLicense;
                return;
            }
            if (r.XsdErrors.Count == 0)
            {
                _saved.ForeColor = Green;
                // The XSD version in this message is fixed text and is not read from the
                // validator.
                _saved.Text = "Записан и валиден по схемата на НАП (XSD 1.0.3): " + r.Path;
            }
            else
            {
                _saved.ForeColor = Color.Firebrick;
                _saved.Text = $"Записан, но НЕ минава схемата на НАП ({r.XsdErrors.Count} грешки): {r.Path}";
                // On schema errors the issues list is replaced by the errors, and _xsdErrors keeps
                // them so ExportIssues puts them into the workbook.
                _issues.Items.Clear();
                _issuesTitle.Text = "Грешки по схемата на НАП — изпратете ги на поддръжката:";
                _issuesTitle.ForeColor = Color.Firebrick;
                foreach (var e in r.XsdErrors) _issues.Items.Add(e);
                _xsdErrors = r.XsdErrors;
            }
        });
    }

    /// <summary>
    /// Writes the issues workbook into the company subfolder and opens the file.
    /// <paramref name="needsMonth"/> = false for the accounts tab, which can export the account map alone.
    /// </summary>
    private void ExportIssues(bool needsMonth = true)
    {
        // Without an open company there is no subfolder or name to write under.
        if (_company is null) { Notify("Първо избери базата в раздел „Връзка“."); return; }
        // With needsMonth false a null result is allowed, and the log line below then records that
        // only the account map was written.
        if (_result is null && needsMonth) { Notify("Първо натиснете „Провери“ в раздел „Месец“."); return; }

        // The Bulstat reduced to its digits names both the company subfolder and the workbook.
        var bulstat = PartnerId.Digits(_company.Bulstat);
        var folder = AppPaths.OutputFor(_settings.EffectiveOutputFolder, bulstat);
        var path = Path.Combine(folder, IssuesExport.FileName(bulstat, _result!));

        // If the file is open in Excel the write fails; an exception escaping a click handler
        // would close the programme.
        try
        {
            // The folder is created first, because the workbook writer is given a full path inside
            // it.
            Directory.CreateDirectory(folder);
            IssuesExport.Write(_company.Name, bulstat, _result, AccountRows(), _xsdErrors, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Списъкът за попълване не се записа: " + path, ex);
            Notify("Списъкът не може да се запише. Ако вече е отворен в Excel, затворете го и опитайте отново.\n\n" + path, warning: true);
            return;
        }
        // The log records the path together with the issue and difference counts, or marks an
        // accounts-only export.
        AppLog.Info("Excel файлът с проверката е записан: " + path
            + (_result is null ? " (само картата на сметките)."
                : $" (за попълване {_result.Issues.Count}, разлики {_result.File.Differences.Count}).")
        );

        // The shell opens the file with its associated program; if that fails,
        // the file is selected in Explorer.
        try
        {
            // UseShellExecute is required for a document path to open in its associated program;
            // on .NET it defaults to false.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Error("Excel файлът не се отвори сам", ex);
            // The "/select," argument makes Explorer open the folder with the file highlighted;
            // the quotes keep a path with spaces whole.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
    }

    private void ChooseFolder()
    {
        using var dlg = new FolderBrowserDialog { Description = "Папка за SAF-T файловете",
            UseDescriptionForTitle = true, SelectedPath = _settings.EffectiveOutputFolder };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The new folder is saved at once; the box shows the effective folder, as StartAsync does.
        _settings.OutputFolder = dlg.SelectedPath;
        _settings.Save();
        _outFolder.Text = _settings.EffectiveOutputFolder;
    }

    private void OpenFolder()
    {
        var folder = _settings.EffectiveOutputFolder;
        // With a company open, its subfolder is opened; it is created first so there is always a
        // folder to show.
        if (_company is not null) folder = AppPaths.OutputFor(folder, PartnerId.Digits(_company.Bulstat));
        Directory.CreateDirectory(folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
    }
}
