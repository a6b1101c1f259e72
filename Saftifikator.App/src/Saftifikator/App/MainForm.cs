/*
 * Main window. The constructor builds six tabs in a fixed order, and on Shown it runs StartAsync,
 * which may apply a waiting update, loads settings and licence, and opens the configured database.
 * OpenDatabaseAsync reads the company, loads its profile and suggests the account map. The
 * accounts, company and connection tabs then edit that profile or the settings, and every profile
 * write goes through SaveProfile, which drops the checked month. Long work goes through RunAsync,
 * which disables the tabs and turns failures into a dialog. With ShotsDir set, the run is
 * unattended: Notify and Confirm ask nothing, and RunShotsAsync saves each tab as an image and
 * closes.
 */
using Saftifikator.Core;
using Saftifikator.Core.Delta;
using Saftifikator.Core.Export;
using Saftifikator.Core.Licensing;
using Saftifikator.Core.Model;
using Saftifikator.Core.Nomenclature;
using Saftifikator.Core.Profile;
using Saftifikator.Core.Update;
using System.Drawing;
using System.Linq;

namespace Saftifikator.App;

/// <summary>
/// The main window: tabs for the month, the accounts, the partners, the company, the connection and the licence.
/// </summary>
public sealed partial class MainForm : Form
{
    // ====================================================================================
    // connection

    private readonly TabControl _sources = new() { Dock = DockStyle.Fill };
    private readonly TextBox _server = new() { Width = 300 };
    private readonly NumericUpDown _port = new() { Minimum = 0, Maximum = 65535, Width = 80 };
    private readonly RadioButton _authWindows = new() { Text = "Вход с Windows потребителя", AutoSize = true, Checked = true };
    private readonly RadioButton _authSql = new() { Text = "SQL потребител и парола", AutoSize = true };
    private readonly TextBox _user = new() { Width = 200 };
    /// <summary>
    /// The password is masked on screen; it is loaded from and saved to the settings through
    /// GetPassword and SetPassword.
    /// </summary>
    private readonly TextBox _password = new() { Width = 200, UseSystemPasswordChar = true };
    private readonly TextBox _database = new() { ReadOnly = true, Width = 520 };
    private DeltaDatabaseInfo? _selectedDb;       // the one the user picked
    private readonly TextBox _vatFolder = new() { ReadOnly = true, Width = 440 };
    private readonly TextBox _profilesFolder = new() { ReadOnly = true, Width = 440 };

    // ====================================================================================
    // license and state

    private readonly LicenseService _license = new();
    /// <summary>
    /// Built in the constructor from _license, the same instance whose Status the form shows.
    /// </summary>
    private readonly SaftService _service;

    /// <summary>
    /// Replaced by AppSettings.Load in StartAsync; until then it holds default settings.
    /// </summary>
    private AppSettings _settings = new();
    private ClientProfile _profile = new();
    /// <summary>
    /// Null while no database is open. SaveAccounts, SaveCompany and SavePartners refuse to write
    /// while it is null.
    /// </summary>
    private string? _profilePath;

    /// <summary>Overrides the saved connection when set.</summary>
    internal DeltaConnectionInfo? ConnectionOverride;
    /// <summary>
    /// Set by OpenDatabaseAsync only after the company and its profile have been read, and null
    /// while opening or after a failed open.
    /// </summary>
    private DeltaCompany? _company;
    /// <summary>
    /// The checked month. It is nulled on a period change, a database open and a profile save.
    /// </summary>
    private MonthResult? _result;
    /// <summary>
    /// When set, the run is unattended (see Unattended), and the screenshots go into this folder.
    /// </summary>
    internal string? ShotsDir;
    /// <summary>
    /// With ShotsYear above 0, RunShotsAsync selects that year and the 1-based ShotsMonth before
    /// checking.
    /// </summary>
    internal int ShotsYear;
    internal int ShotsMonth;
    /// <summary>
    /// Filter typed into the database picker for its second screenshot; when null, RunShotsAsync
    /// uses its own default.
    /// </summary>
    internal string? ShotsFilter;
    /// <summary>A partners Excel file applied before the screenshots are taken.</summary>
    internal string? ShotsImport;

    // ====================================================================================
    // controls

    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly Label _header = new() { Dock = DockStyle.Top, Height = 44, ForeColor = Color.White, BackColor = Petrol,
        TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0), Font = new Font("Segoe UI Semibold", 12f) };
    /// <summary>
    /// Filled by RefreshLicense, which also recolours it by licence level.
    /// </summary>
    private readonly Label _licenseBar = new() { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(10, 0, 0, 0), AutoEllipsis = true };
    /// <summary>
    /// Shows the running action from RunAsync, a user-started update check, and in unattended runs
    /// the text Notify would have shown.
    /// </summary>
    private readonly Label _busy = new() { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(10, 0, 0, 0), ForeColor = Color.DimGray };

    // ====================================================================================
    // accounts

    private static readonly Color Petrol = Color.FromArgb(0x13, 0x2A, 0x31);
    /// <summary>
    /// Shared palette: Green for done or valid, Amber text on an AmberBack fill for anything to
    /// review, Paper behind the tabs.
    /// </summary>
    private static readonly Color Green = Color.FromArgb(0x0A, 0x70, 0x52);
    private static readonly Color Amber = Color.FromArgb(0xB8, 0x74, 0x0B);
    private static readonly Color AmberBack = Color.FromArgb(0xFD, 0xF1, 0xDC);
    private static readonly Color Paper = Color.FromArgb(0xF6, 0xF5, 0xF0);

    /// <summary>
    /// Assigned by BuildConnectionTab; CheckAsync and StartAsync switch to it when there is no
    /// connection.
    /// </summary>
    private TabPage _tabConnection = null!;
    private TabPage BuildAccountsTab()
    {
        // Column indexes: 0 source account, 1 its name, 2 NAP account (the only editable column),
        // 3 NAP name written by PaintAccountRow, 4 source of the suggestion.
        _accounts.Columns.Add(Col("Делта Про", 11));
        _accounts.Columns.Add(Col("Наименование", 34));
        _accounts.Columns.Add(Col("По НАП", 9, readOnly: false));
        _accounts.Columns.Add(Col("Наименование по НАП", 34));
        _accounts.Columns.Add(Col("Откъде е предложението", 28));
        // Only an edit in column 2 repaints the row; the state label is recounted after any edit.
        _accounts.CellEndEdit += (_, e) =>
        {
            if (e.ColumnIndex == 2) PaintAccountRow(_accounts.Rows[e.RowIndex]);
            UpdateAccountsState();
        };

        // „Предложи наново“ reopens the whole database through OpenDatabaseAsync, which recomputes
        // the suggestions and clears the checked month.
        var page = Page("Сметки",
            Row(Btn("Запази картата", (_, _) => SaveAccounts(), primary: true),
                Btn("Предложи наново", async (_, _) => await OpenDatabaseAsync()),
                Btn("Експорт в Excel", (_, _) => ExportIssues(false)),
                _accountsState),
            Hint("НАП иска всяка сметка от вашия сметкоплан да сочи към една сметка от нейната номенклатура. "
               + "Програмата предлага съответствие; прегледайте го веднъж и поправете, където счетоводната ви политика е друга. "
               + "Попълва се само жълтата колона."),
            _accounts);
        page.Name = "smetki"; // WinForms fills .Text on show, so it cannot serve as the name
        return page;
    }

    private void FillAccounts(List<AccountMapper.Suggestion> suggestions)
    {
        _accounts.Rows.Clear();
        foreach (var sug in suggestions)
        {
            // Column 3 starts empty and PaintAccountRow fills it; a suggestion without a NAP
            // account leaves column 2 empty.
            var row = _accounts.Rows[_accounts.Rows.Add(sug.DeltaNumber, sug.DeltaDescription,
                sug.NraAccount ?? "", "", sug.Source)];
            // Tag carries NeedsReview as a bool; AccountRows, UpdateAccountsState and SaveAccounts
            // read it with Convert.ToBoolean.
            row.Tag = sug.NeedsReview;
            if (sug.NeedsReview)
            {
                row.Cells[4].Style.ForeColor = Amber;
                row.Cells[4].Style.BackColor = AmberBack;
            }

            PaintAccountRow(row);
        }
        UpdateAccountsState();
    }

    /// <summary>
    /// A null cell gives an empty string, and the text is trimmed, so " 401 " compares equal to
    /// "401".
    /// </summary>
    private static string CellText(DataGridViewRow row, int col) =>
        Convert.ToString(row.Cells[col].Value)?.Trim() ?? "";

    /// <summary>The full NAP name beside the number shows that the right account is meant.</summary>
    private static void PaintAccountRow(DataGridViewRow row)
    {
        // Column 2 is read trimmed, so the lookup ignores stray spaces.
        var number = CellText(row, 2);
        var known = Nra.Accounts.Contains(number);
        // There are three cases. A known number shows its NAP name, an empty cell asks for input,
        // and any other text says the account is not in the nomenclature.
        row.Cells[3].Value = known ? Nra.AccountNames[number]
            : number.Length == 0 ? "— няма съответствие, попълнете —"
            : "— няма такава сметка в номенклатурата на НАП —";
        // Both the name text and the number cell turn amber until the number is known.
        row.Cells[3].Style.ForeColor = known ? Color.FromArgb(0x3C, 0x3C, 0x3C) : Amber;
        row.Cells[2].Style.BackColor = known ? Color.FromArgb(0xFF, 0xFE, 0xF2) : AmberBack;
    }

    private List<AccountRow> AccountRows()
    {
        // EndEdit first, so a value still in an open editor is included.
        _accounts.EndEdit();
        var list = new List<AccountRow>();
        foreach (DataGridViewRow row in _accounts.Rows)
        {
            var number = CellText(row, 2);
            var known = Nra.Accounts.Contains(number);
            // The review text follows a fixed order: empty mapping first, then an unknown account,
            // then a pending review with its source text; a known, reviewed row gets "".
            var review = number.Length == 0 ? "няма съответствие — попълнете"
                : !known ? "няма такава сметка в номенклатурата на НАП"
                : Convert.ToBoolean(row.Tag) ? "за преглед: " + CellText(row, 4)
                : "";
            list.Add(new AccountRow(CellText(row, 0), CellText(row, 1),
                number, known ? Nra.AccountNames[number] : "", CellText(row, 4), review));
        }
        return list;
    }

    /// <summary>
    /// Counts rows whose column 2 is not a known NAP account.
    /// </summary>
    private int MissingAccounts() => _accounts.Rows.Cast<DataGridViewRow>()
        .Count(r => !Nra.Accounts.Contains(CellText(r, 2)));

    private void UpdateAccountsState()
    {
        var missing = MissingAccounts();
        var review = _accounts.Rows.Cast<DataGridViewRow>().Count(r => Convert.ToBoolean(r.Tag));
        // Missing mappings take precedence; the review count is mentioned only when every row has
        // a known account.
        _accountsState.Text = missing > 0
            ? $"Без съответствие: {missing}."
            : review > 0 ? $"Всички {_accounts.Rows.Count} сметки имат съответствие. За преглед: {review} (оцветените)."
            : $"Всички {_accounts.Rows.Count} сметки имат съответствие.";
        _accountsState.ForeColor = missing == 0 && review == 0 ? Green : Amber;
    }

    private void SaveAccounts()
    {
        // The account map lives in the profile, so a database must be open.
        if (_profilePath is null) { Notify("Първо избери базата в раздел „Връзка“."); return; }
        _accounts.EndEdit();

        // Only valid choices are saved; a row without a known NAP account is dropped from the map.
        foreach (DataGridViewRow row in _accounts.Rows)
        {
            var deltaNumber = CellText(row, 0);
            var nraAccount = CellText(row, 2);
            // The map is keyed by the source account number, so a later row with the same number
            // overwrites an earlier one.
            if (Nra.Accounts.Contains(nraAccount)) _profile.AccountMap[deltaNumber] = nraAccount;
            else _profile.AccountMap.Remove(deltaNumber);
        }

        // The profile is saved before rows are marked confirmed; SaveProfile also drops the
        // checked month.
        SaveProfile();

        // Rows that were up for review and now have a valid account count as confirmed.
        foreach (DataGridViewRow row in _accounts.Rows)
            if (Convert.ToBoolean(row.Tag) && Nra.Accounts.Contains(CellText(row, 2)))
            {
                // A confirmed row leaves the review count, and its source column reads
                // "потвърдено" in green.
                row.Tag = false;
                row.Cells[4].Value = "потвърдено";
                row.Cells[4].Style.ForeColor = Green;
                row.Cells[4].Style.BackColor = Color.White;
            }
        UpdateAccountsState();

        // Recounted after saving, so the message reports what is still unmapped.
        var missing = MissingAccounts();
        Notify(missing == 0 ? "Картата на сметките е записана."
            : $"Картата е записана. Остават {missing} сметки без съответствие.", warning: missing > 0);
    }

    // ====================================================================================
    // company

    private static readonly (string Code, string Bg)[] Regions =
    {
        ("", "— не е избрана —"),
        ("BG-01", "Благоевград"), ("BG-02", "Бургас"), ("BG-03", "Варна"), ("BG-04", "Велико Търново"),
        ("BG-05", "Видин"), ("BG-06", "Враца"), ("BG-07", "Габрово"), ("BG-08", "Добрич"),
        ("BG-09", "Кърджали"), ("BG-10", "Кюстендил"), ("BG-11", "Ловеч"), ("BG-12", "Монтана"),
        ("BG-13", "Пазарджик"), ("BG-14", "Перник"), ("BG-15", "Плевен"), ("BG-16", "Пловдив"),
        ("BG-17", "Разград"), ("BG-18", "Русе"), ("BG-19", "Силистра"), ("BG-20", "Сливен"),
        ("BG-21", "Смолян"), ("BG-22", "София (столица)"), ("BG-23", "Софийска област"),
        ("BG-24", "Стара Загора"), ("BG-25", "Търговище"), ("BG-26", "Хасково"), ("BG-27", "Шумен"),
        ("BG-28", "Ямбол")
    };

    /// <summary>
    /// Index i stands for group code i+1; FillCompanyTab and SaveCompany convert between the two.
    /// </summary>
    private static readonly string[] Groups =
    {
        "1 — централа на местна група", "2 — централа на мултинационална група",
        "3 — част от местна група", "4 — част от мултинационална група",
        "5 — не е част от група"
    };

    /// <summary>
    /// Created by the shared Grid helper; BuildAccountsTab adds its columns.
    /// </summary>
    private readonly DataGridView _accounts = Grid();
    private readonly Label _accountsState = new() { AutoSize = true, Margin = new Padding(8, 7, 0, 0) };

    private readonly Label _companyFromDelta = new() { Dock = DockStyle.Top, AutoSize = true,
        Padding = new Padding(0, 0, 0, 12) };
    private readonly TextBox _firstName = new() { Width = 200 };
    private readonly TextBox _lastName = new() { Width = 200 };
    private readonly TextBox _phone = new() { Width = 200 };
    private readonly TextBox _email = new() { Width = 300 };
    private readonly ComboBox _region = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly ComboBox _group = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
    /// <summary>
    /// One IBAN per line; SaveCompany removes spaces and drops blank lines.
    /// </summary>
    private readonly TextBox _extraIbans = new() { Width = 420, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox _ownerNameBg = new() { Width = 300 };
    private readonly TextBox _ownerUic = new() { Width = 140 };
    private readonly TextBox _ownerNameForeign = new() { Width = 300 };
    private readonly TextBox _ownerNameLatin = new() { Width = 300 };
    /// <summary>
    /// Two characters at most; SaveCompany upper-cases the value.
    /// </summary>
    private readonly TextBox _ownerCountry = new() { Width = 50, MaxLength = 2 };

    private TabPage BuildCompanyTab()
    {
        // Items are added in the order of Regions, so _region.SelectedIndex indexes Regions
        // directly.
        foreach (var (_, bg) in Regions) _region.Items.Add(bg);
        _group.Items.AddRange(Groups);
        // Changing the group enables or disables the owner fields at once.
        _group.SelectedIndexChanged += (_, _) => EnableOwnerFields();

        var form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
            Padding = new Padding(0, 0, 0, 8) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));
        form.ColumnStyles.Add(new ColumnStyle());
        // Each call adds a label and its control, which the two-column table places as one row.
        void Field(string label, Control c)
        {
            form.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 7, 8, 6) });
            c.Margin = new Padding(0, 3, 0, 6);
            form.Controls.Add(c);
        }
        // The order of these calls is the order of the rows on screen.
        Field("", _firstName);
        Field("", _lastName);
        Field("", _phone);
        Field("", _email);
        Field("", _region);
        Field("", _group);
        Field("", _ownerNameBg);
        Field("", _ownerUic);
        Field("", _ownerNameForeign);
        Field("", _ownerNameLatin);
        Field("", _ownerCountry);
        Field("", _extraIbans);

        var page = Page("Фирма",
            _companyFromDelta,
            Hint("Горното идва от „Моята фирма“ в Делта Про и се поправя там. Долното НАП го иска, а Делта го няма — попълва се тук веднъж."),
            form,
            Row(Btn("Запази", (_, _) => SaveCompany(), primary: true)));
        page.Name = "firma";
        page.AutoScroll = true;
        return page;
    }

    private void EnableOwnerFields()
    {
        // The ultimate owner is asked only for options 3 and 4 (part of a group).
        var required = _group.SelectedIndex is >= 2 and <= 3;
        // Indexes 2 and 3 are group codes 3 and 4.
        foreach (Control c in new Control[] { _ownerNameBg, _ownerUic, _ownerNameForeign, _ownerNameLatin, _ownerCountry })
            c.Enabled = required;
    }

    private void FillCompanyTab()
    {
        if (_company is null) return;
        var c = _company;
        // No IBAN in the source gives a "none" text instead of an empty line.
        var ibans = c.Ibans.Count == 0 ? "няма въведена" : string.Join(", ", c.Ibans);
        _companyFromDelta.Text = $"{c.Name}\nЕИК {c.Bulstat}   ·   ДДС № {(string.IsNullOrEmpty(c.VatId) ? "няма" : c.VatId)}\n"
            + $"Адрес: {c.PostalCode} {c.City}, {c.Street}\nБанкова сметка в евро: {ibans}";

        // Prefilled from Delta Pro's contact person — the saved answer wins.
        // Delta stores the name as one field, so the first one is the first word.
        var names = (c.ContactName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var p = _profile;

        // A saved value wins over the contact name from the database. Otherwise the first word
        // becomes the first name and the last word the last name, so "A B C" gives A and C, and a
        // one-word name fills only the first name.
        _firstName.Text = p.Contact.FirstName ?? (names.Length > 0 ? names[0] : "");
        _lastName.Text = p.Contact.LastName ?? (names.Length > 1 ? names[^1] : "");
        // The saved phone and e-mail win over the database values; with neither, the fields are
        // empty.
        _phone.Text = p.Contact.Telephone ?? c.Phone ?? "";
        _email.Text = p.Contact.Email ?? c.Email ?? "";
        // FindIndex gives −1 for an unknown code, which Max turns into 0 ("not chosen"). A null
        // Region searches for the empty code of entry 0.
        _region.SelectedIndex = Math.Max(0, Array.FindIndex(Regions, r => r.Code == (p.Region ?? "")));
        // A stored code 1 to 5 selects index code−1, so "3" selects index 2. Anything else,
        // including null or non-numbers, selects code 5 at index 4.
        _group.SelectedIndex = int.TryParse(p.Ownership.IsPartOfGroup, out var g) && g is >= 1 and <= 5 ? g - 1 : 4;
        _ownerNameBg.Text = p.Ownership.UltimateOwnerNameCyrillicBG ?? "";
        _ownerUic.Text = p.Ownership.UltimateOwnerUicBG ?? "";
        _ownerNameForeign.Text = p.Ownership.UltimateOwnerNameCyrillicForeign ?? "";
        _ownerNameLatin.Text = p.Ownership.UltimateOwnerNameLatinForeign ?? "";
        _ownerCountry.Text = p.Ownership.UltimateOwnerCountry ?? "";
        // Saved extra IBANs are shown one per line.
        _extraIbans.Text = string.Join(Environment.NewLine, p.ExtraIbans);
        EnableOwnerFields();
    }

    /// <summary>
    /// Whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private void SaveCompany()
    {
        if (_profilePath is null) { Notify("Първо избери базата в раздел „Връзка“."); return; }
        var p = _profile;
        p.Contact.FirstName = NullIfEmpty(_firstName.Text);
        p.Contact.LastName = NullIfEmpty(_lastName.Text);
        p.Contact.Telephone = NullIfEmpty(_phone.Text);
        p.Contact.Email = NullIfEmpty(_email.Text);
        // Entry 0 has an empty code, which NullIfEmpty stores as null; a −1 index is treated as 0.
        p.Region = NullIfEmpty(Regions[Math.Max(0, _region.SelectedIndex)].Code);

        // Stored as text, so index 4 is saved as "5".
        p.Ownership.IsPartOfGroup = (_group.SelectedIndex + 1).ToString();
        // Outside codes 3 and 4 the owner fields are saved as null, whatever the boxes still hold.
        var required = _group.SelectedIndex is >= 2 and <= 3;
        p.Ownership.UltimateOwnerNameCyrillicBG = required ? NullIfEmpty(_ownerNameBg.Text) : null;
        p.Ownership.UltimateOwnerUicBG = required ? NullIfEmpty(_ownerUic.Text) : null;
        p.Ownership.UltimateOwnerNameCyrillicForeign = required ? NullIfEmpty(_ownerNameForeign.Text) : null;
        p.Ownership.UltimateOwnerNameLatinForeign = required ? NullIfEmpty(_ownerNameLatin.Text) : null;
        p.Ownership.UltimateOwnerCountry = required ? NullIfEmpty(_ownerCountry.Text.ToUpperInvariant()) : null;

        // Spaces inside each line are removed and blank lines dropped, so "AB12 3456" is saved as
        // "AB123456".
        p.ExtraIbans = _extraIbans.Lines.Select(l => l.Replace(" ", "").Trim()).Where(l => l.Length > 0).ToList();
        SaveProfile();
        Notify("Данните за фирмата са записани.");
    }

    // ====================================================================================
    // connection

    private TabPage BuildConnectionTab()
    {
        // Only the SQL radio needs a handler: both radios share one table, so checking one
        // unchecks the other and this event fires either way.
        _authSql.CheckedChanged += (_, _) => _user.Enabled = _password.Enabled = _authSql.Checked;

        var form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
            Padding = new Padding(0, 0, 0, 8) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
        form.ColumnStyles.Add(new ColumnStyle());

        // This local function hides the static Row helper inside BuildConnectionTab, so here Row
        // adds a labelled row to the table.
        void Row(string label, Control c)
        {
            form.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 7, 8, 6) });
            c.Margin = new Padding(0, 3, 0, 6);
            form.Controls.Add(c);
        }

        Row("", _server);
        Row("", _port);
        Row("", _authWindows);
        Row("", _authSql);
        Row("", _user);
        Row("", _password);

        // The chosen database is shown here; the picker shows the database names themselves.
        var db = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _database.Margin = new Padding(0, 3, 8, 0);
        db.Controls.Add(_database);
        db.Controls.Add(Btn("Избери база…", async (_, _) => await ChooseDatabaseAsync(), primary: true));
        // The database box and its button share one row as a flow panel.
        Row("", db);
        var save = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        // This saves the typed connection with the already chosen database, without opening the
        // picker.
        save.Controls.Add(Btn("Запази и отвори", async (_, _) => await SaveConnectionAsync()));
        Row("", save);

        // The folder Delta Pro writes its VAT files to.
        var folder = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
            Margin = new Padding(0, 18, 0, 0) };
        _vatFolder.Margin = new Padding(0, 3, 8, 0);
        folder.Controls.Add(_vatFolder);
        folder.Controls.Add(Btn("Смени…", (_, _) => ChooseVatFolder()));
        // Clears the saved folder; the box then shows whatever EffectiveVatFilesFolder gives for
        // an empty setting.
        folder.Controls.Add(Btn("Обичайната", (_, _) =>
        {
            _settings.VatFilesFolder = "";
            _settings.Save();
            _vatFolder.Text = _settings.EffectiveVatFilesFolder;
        }));
        // Added straight to the table so the label lines up with the rows above, with a larger top
        // margin as a gap.
        form.Controls.Add(new Label { Text = "ДДС файлове на Делта Про:", AutoSize = true,
            Margin = new Padding(0, 25, 8, 6) });
        form.Controls.Add(folder);

        var profiles = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        _profilesFolder.Margin = new Padding(0, 3, 8, 0);
        profiles.Controls.Add(_profilesFolder);
        profiles.Controls.Add(Btn("Смени…", async (_, _) => await ChooseProfilesFolderAsync()));
        // An empty folder means this computer; see SetProfilesFolderAsync.
        profiles.Controls.Add(Btn("На този компютър", async (_, _) => await SetProfilesFolderAsync("")));
        // A separate table with the same 250-pixel label column, so its label lines up with the
        // form above.
        var profilesRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
            Padding = new Padding(0, 0, 0, 8) };
        profilesRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
        profilesRow.ColumnStyles.Add(new ColumnStyle());
        profilesRow.Controls.Add(new Label { Text = "Профили на фирмите:", AutoSize = true,
            Margin = new Padding(0, 13, 8, 6) });
        profilesRow.Controls.Add(profiles);

        var deltaPage = Page("Делта Про",
            Hint("Сафтификатор само чете от базата на Делта Про — не записва и не променя нищо в нея, и данните не напускат вашата мрежа. "
               + "Препоръчваме отделен SQL потребител само с роля db_datareader в базата. "
               + "Паролата се пази шифрована за вашия Windows потребител на този компютър."),
            form,
            Hint("По избор: когато Делта Про е записала POKUPKI.txt и PRODAGBI.txt за месеца "
               + "(в подпапка ММ.ГГГГ на папката по-горе), „Провери“ сверява SAF-T файла и с тях, "
               + "документ по документ. Ако файловете ги няма, тази сверка просто се пропуска."));
        // Scrolling lets the form and hints stay reachable in a short window.
        deltaPage.AutoScroll = true;
        var otherPage = Page("Други",
            new Label { Text = "Предстои добавянето на още счетоводни продукти.", Dock = DockStyle.Top,
                AutoSize = true, Font = new Font("Segoe UI Semibold", 12f), ForeColor = Petrol,
                Padding = new Padding(0, 14, 0, 8) },
            Hint("Работите с друга счетоводна програма? Кажете ни коя: тел. 0700 000 000, office@zalvavia.example."));
        _sources.TabPages.Add(deltaPage);
        _sources.TabPages.Add(otherPage);

        // Docked at the bottom and sized to its content, under the source tabs.
        var other = new Panel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 10, 0, 0) };
        other.Controls.Add(Hint("Профилът на фирмата е един файл в подпапка с нейния ЕИК: картата на сметките, "
            + "данните от раздел „Фирма“ и попълненото за партньорите. Обичайно е на този компютър. "
            + "Ако с програмата се работи от няколко компютъра, изберете на всички една и съща обща мрежова папка — "
            + "попълненото на единия се вижда на останалите. Профилът от този компютър се пренася там при първото "
            + "отваряне на фирмата, ако там още няма."));
        other.Controls.Add(profilesRow);

        // Page adds the controls in reverse and brings the Fill source tabs to the front, so they
        // take the space above the bottom panel.
        _tabConnection = Page("Връзка", other, _sources);
        _tabConnection.Name = "vrazka";
        return _tabConnection;
    }

    private void FillConnectionTab()
    {
        _server.Text = _settings.Server;
        _port.Value = _settings.Port;
        _authWindows.Checked = _settings.WindowsAuth;
        _authSql.Checked = !_settings.WindowsAuth;
        _user.Text = _settings.User;
        // The stored password is read back into the box even when Windows login is selected; the
        // box is just disabled then.
        _password.Text = _settings.GetPassword();
        _user.Enabled = _password.Enabled = _authSql.Checked;
        _vatFolder.Text = _settings.EffectiveVatFilesFolder;
        _profilesFolder.Text = _settings.EffectiveProfilesFolder;

        // Only the database name and title are stored in the settings; NoteOpenedDatabase fills in
        // the company name and EIK once the database is opened.
        _selectedDb = string.IsNullOrEmpty(_settings.Database) ? null
            : new DeltaDatabaseInfo(_settings.Database, "", "", _settings.DatabaseTitle, "");
        ShowSelectedDb();
    }

    private void ShowSelectedDb() => _database.Text = _selectedDb?.ToString() ?? "";

    /// <summary>
    /// Labels the selected database with the company found in it, keeping its title and code
    /// when it is the same database.
    /// </summary>
    private void NoteOpenedDatabase(string database, DeltaCompany company)
    {
        // sameDb is true only when _selectedDb is non-null, so the ! dereferences below always
        // find a value.
        var sameDb = _selectedDb?.Database == database;
        _selectedDb = new DeltaDatabaseInfo(database, company.Name, company.Bulstat,
            sameDb ? _selectedDb!.Title : "", sameDb ? _selectedDb!.Code : "");
        ShowSelectedDb();
    }

    private void ChooseVatFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Папката, в която Делта Про записва ДДС файловете",
            UseDescriptionForTitle = true,
            SelectedPath = _settings.EffectiveVatFilesFolder
        };
        // A cancelled dialog changes nothing; a chosen folder is saved at once.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.VatFilesFolder = dlg.SelectedPath;
        _settings.Save();
        _vatFolder.Text = _settings.EffectiveVatFilesFolder;
    }

    private async Task ChooseProfilesFolderAsync()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Папка с профилите на фирмите (може да е обща мрежова папка)",
            UseDescriptionForTitle = true,
            SelectedPath = _settings.EffectiveProfilesFolder
        };
        // The chosen folder goes through the same checks as a typed one.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await SetProfilesFolderAsync(dlg.SelectedPath);
    }

    /// <summary>
    /// Changes the profiles folder after checking that it can be written to, then reopens the database.
    /// "" = on this computer.
    /// </summary>
    private async Task SetProfilesFolderAsync(string folder)
    {
        // A folder that resolves to the local companies folder is stored as "", with trailing
        // backslashes ignored and case not compared, so "C:\Data\" and "c:\data" count as equal.
        folder = folder.Trim();
        if (folder.Length > 0 && string.Equals(
                Path.GetFullPath(folder).TrimEnd('\\'), AppPaths.Companies.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
            folder = "";

        // No change means no save and no reopen.
        if (string.Equals(folder, _settings.ProfilesFolder.Trim(), StringComparison.OrdinalIgnoreCase)) return;

        // The empty (local) choice is not checked; any other folder must accept a write first.
        if (folder.Length > 0 && !AppPaths.CanWriteTo(folder))
        {
            Notify("В тази папка не може да се пише с вашия Windows потребител. "
                + "Изберете друга или поискайте права за запис в нея.\n\n" + folder, warning: true);
            return;
        }

        _settings.ProfilesFolder = folder;
        _settings.Save();
        _profilesFolder.Text = _settings.EffectiveProfilesFolder;
        AppLog.Info("Папката с профилите на фирмите е сменена на " + _settings.EffectiveProfilesFolder);

        // Reopening loads the company profile from the new folder.
        if (HasConn) await OpenDatabaseAsync();
    }

    /// <summary>Typed-on-screen values, before (or without) an explicit save.</summary>
    private DeltaConnectionInfo ConnectionFromFields(string database = "") => new()
    {
        Server = _server.Text.Trim(),
        Port = (int)_port.Value,
        Database = database,
        WindowsAuth = _authWindows.Checked,
        User = _user.Text.Trim(),
        Password = _authWindows.Checked ? "" : _password.Text
    };

    /// <summary>
    /// Lists the Delta Pro databases the typed-in connection can see and lets the user pick one;
    /// the pick is saved and opened.
    /// </summary>
    private async Task ChooseDatabaseAsync()
    {
        // The server name is needed even to list databases.
        if (_server.Text.Trim().Length == 0) { Notify("Въведи името или адреса на SQL Server."); return; }

        // dbs stays null when RunAsync caught a failure, which has already been reported, so the
        // method just returns.
        List<DeltaDatabaseInfo>? dbs = null;
        await RunAsync("Търся базите на Делта Про…", async () =>
        {
            var conn = ConnectionFromFields();
            dbs = await Task.Run(() => DeltaDb.ListDeltaDatabases(conn));
        });
        if (dbs is null) return;
        if (dbs.Count == 0) { Notify("Връзката мина, но този потребител не вижда нито една база на Делта Про.", warning: true); return; }

        // The picker is given the current database so it can preselect it.
        using var picker = new DatabasePicker(dbs, _selectedDb?.Database, _server.Text.Trim(), Icon);
        if (picker.ShowDialog(this) != DialogResult.OK || picker.Selected is null) return;

        _selectedDb = picker.Selected;
        ShowSelectedDb();
        // A pick is saved and opened at once.
        await SaveConnectionAsync();
    }

    private async Task SaveConnectionAsync()
    {
        var db = _selectedDb;
        // Saving needs a chosen database, not just a server.
        if (db is null) { Notify("Натисни „Избери база…“ и избери базата на фирмата."); return; }

        _settings.Server = _server.Text.Trim();
        _settings.Port = (int)_port.Value;
        _settings.WindowsAuth = _authWindows.Checked;
        _settings.User = _user.Text.Trim();
        // With Windows login an empty password is stored.
        _settings.SetPassword(_authWindows.Checked ? "" : _password.Text);
        _settings.Database = db.Database;
        _settings.DatabaseTitle = db.DisplayName;
        _settings.Save();

        await OpenDatabaseAsync();
        // The month tab is selected only when the open succeeded; after a failure _company is null
        // and the tab stays.
        if (_company is not null) _tabs.SelectedIndex = 0;
    }

    /// <summary>
    /// An override takes precedence over the saved settings both here and in HasConn.
    /// </summary>
    private DeltaConnectionInfo Conn() => ConnectionOverride ?? _settings.ToConnection();
    private bool HasConn => ConnectionOverride is not null || _settings.HasConnection;

    /// <summary>A screenshot run: no dialogs, since nobody is there to answer them.</summary>
    private bool Unattended => ShotsDir is not null;

    // ====================================================================================
    // constructor

    public MainForm()
    {
        // Field initialisers cannot use another instance field, so _service is built here from
        // _license.
        _service = new SaftService(_license);
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        // Layout is designed at 96 dpi; AutoScaleFactor then gives the factor that ScaledWidth and
        // the splitter use.
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = $"Сафтификатор {SaftifikatorProduct.Version}";
        try
        {
            var exe = Environment.ProcessPath;
            // An icon that cannot be read only leaves the default one.
            if (exe is not null) Icon = Icon.ExtractAssociatedIcon(exe);
        }
        catch
        {
            // no icon in the exe is a cosmetic matter, not a reason to stop
        }
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1120, 800);
        MinimumSize = new Size(900, 560);
        BackColor = Paper;

        // This order fixes the tab indexes: 0 is the month tab that SaveConnectionAsync selects,
        // and the screenshot files are numbered 1 to 6 in this order.
        _tabs.TabPages.Add(BuildMonthTab());
        _tabs.TabPages.Add(BuildAccountsTab());
        _tabs.TabPages.Add(BuildPartnersTab());
        _tabs.TabPages.Add(BuildCompanyTab());
        _tabs.TabPages.Add(BuildConnectionTab());
        _tabs.TabPages.Add(BuildLicenseTab());

        BuildUpdateBar();
        // Docking goes in reverse add order. The header takes the top edge, the licence bar the
        // bottom edge, the busy line sits above it and the update bar above that, and the tabs
        // fill the rest.
        Controls.Add(_tabs);
        Controls.Add(_updateBar);
        Controls.Add(_busy);
        Controls.Add(_licenseBar);
        Controls.Add(_header);
        _header.Text = "Сафтификатор — SAF-T файл за НАП от базата на Делта Про";
        ResumeLayout(true);

        // A window larger than the screen's working area is shrunk to fit and centred.
        Load += (_, _) =>
        {
            // A 1136×840 window on a 1366×728 working area becomes 1136×728, placed at left
            // (1366−1136)/2 = 115 and top 0.
            var work = Screen.FromControl(this).WorkingArea;
            if (Width <= work.Width && Height <= work.Height) return;
            Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
            Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
        };

        // Changed may be raised off the UI thread, so the refresh is marshalled with BeginInvoke;
        // before the handle exists the event is ignored.
        _license.Changed += () => { if (IsHandleCreated) BeginInvoke(new Action(RefreshLicense)); };
        // Start work waits for Shown, so the window is already on screen while the update,
        // settings and database are handled.
        Shown += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        // Only with a person present: an unattended run neither installs nor restarts.
        if (!Unattended)
        {
            // A previously downloaded update is applied before settings or the database are
            // touched.
            var applied = _updates.ReadyToApplyAtStart();
            if (applied is not null)
            {
                _busy.Text = $"Обновявам до версия {applied.Version}…";
                _readyUpdate = applied;
                ApplyUpdate(); // closes for the new version unless the install failed
                if (_closingForUpdate) return;
            }
        }
        // Discarding the task lets startup go on while the update check runs.
        if (!Unattended) _ = CheckUpdatesAsync(false);  // in the background, never in the way

        // Settings are loaded only here, after the update step.
        _settings = AppSettings.Load();
        _license.Load();
        RefreshLicense();
        // The renewal is not awaited; the Changed event refreshes the licence display when it
        // finishes.
        _ = _license.RenewAsync(); // quiet self-check; no dialogs at startup
        FillConnectionTab();
        _outFolder.Text = _settings.EffectiveOutputFolder;

        // Without a connection, the connection tab is shown instead.
        if (HasConn) await OpenDatabaseAsync();
        else _tabs.SelectedTab = _tabConnection;

        // Screenshots run last, after the database has opened.
        if (Unattended) await RunShotsAsync();
    }

    // ====================================================================================
    // database

    private async Task OpenDatabaseAsync()
    {
        await RunAsync("Отварям базата…", async () =>
        {
            var conn = Conn();
            _company = null;          // the form is being rebuilt for another company — never save from it
            _profilePath = null;
            _result = null;
            ShowResult();
            _header.Text = "Сафтификатор — SAF-T файл за НАП от базата на Делта Про";

            // Reading the company and the account suggestions runs on pool threads; the profile is
            // loaded on the UI thread in between.
            var company = await Task.Run(() => _service.ReadCompany(conn));
            // The profile path is built from the profiles setting, the digits of the Bulstat and
            // the database name.
            var path = AppPaths.ProfileFor(_settings.ProfilesFolder, PartnerId.Digits(company.Bulstat), conn.Database);
            var profile = ClientProfile.Load(path);
            var suggestions = await Task.Run(() => _service.SuggestAccounts(conn, profile));

            // The fields are set only after every read has succeeded, so a failure leaves _company
            // and _profilePath null and the save methods refuse.
            _company = company;
            _profilePath = path;
            _profile = profile;
            NoteOpenedDatabase(conn.Database, _company);
            // NoteOpenedDatabase has just set _selectedDb, so the ! here always finds a value.
            _header.Text = $"{_selectedDb!.NameWithCompany}   ЕИК {_company.Bulstat}   ·   {conn.Database}   ·   Делта Про {_company.DeltaVersion}";

            FillCompanyTab();
            FillAccounts(suggestions);
            // Cleared again after filling the tabs, so no result from before the open survives.
            _result = null;
            ShowResult();
        });
    }

    private void SaveProfile()
    {
        if (_profilePath is null) return;
        // The profile that Save returns replaces the one in memory.
        _profile = _profile.Save(_profilePath);

        // A changed profile makes the checked month on screen out of date; the user is told to check again.
        if (_result is not null)
        {
            _result = null;
            _saved.Text = "Профилът е променен — натисни „Провери“ отново.";
            _saved.ForeColor = Amber;
            ShowResult();
        }
    }

    /// <summary>Runs on the UI thread but yields; keeps the form responsive and shows what is happening.</summary>
    private async Task RunAsync(string what, Func<Task> work)
    {
        // The tabs stay disabled until the work ends, so no second action can start. The label is
        // both the busy text and the title of any error message.
        _busy.Text = what;
        _tabs.Enabled = false;
        UseWaitCursor = true;
        // A thrown exception becomes a warning dialog, so callers only learn of a failure from the
        // state it left behind.
        try { await work(); }
        catch (Exception e) { Notify(AppLog.Friendly(e, what), warning: true); }
        finally
        {
            _busy.Text = "";
            _tabs.Enabled = true;
            UseWaitCursor = false;
        }
    }

    // ====================================================================================
    // small UI helpers

    private void Notify(string text, bool warning = false)
    {
        // An unattended run logs the text and shows it on the busy line instead of opening a
        // dialog.
        if (Unattended) { AppLog.Info("[без човек] " + text); _busy.Text = text; return; }
        MessageBox.Show(this, text, "Сафтификатор", MessageBoxButtons.OK,
            warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>
    /// Unattended runs answer every question with yes.
    /// </summary>
    private bool Confirm(string text) => Unattended
        || MessageBox.Show(this, text, "Сафтификатор", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes;

    private void RefreshLicense()
    {
        var s = _license.Status;
        _licenseBar.Text = "Лиценз: " + s.Headline;
        // At warning level the bar gets an amber background; otherwise it is green if activated
        // and grey if not.
        _licenseBar.BackColor = s.Level >= LicenseLevel.Warning ? AmberBack : Paper;
        _licenseBar.ForeColor = s.Level >= LicenseLevel.Warning ? Amber
            : s.IsActivated ? Green : Color.DimGray;
        FillLicenseTab(s);
    }

    private static Button Btn(string text, EventHandler onClick, bool primary = false)
    {
        var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10, 4, 10, 4), Margin = new Padding(0, 0, 8, 0),
            FlatStyle = FlatStyle.System };
        // Primary buttons are the bold ones.
        if (primary) b.Font = new Font(b.Font, FontStyle.Bold);
        b.Click += onClick;
        return b;
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var p = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Padding = new Padding(0, 0, 0, 8) };
        foreach (var c in controls)
        {
            // Labels get a top margin of 7 so their text lines up with the buttons beside them.
            if (c is Label l) { l.AutoSize = true; l.Margin = new Padding(0, 7, 8, 0); }
            p.Controls.Add(c);
        }
        return p;
    }

    /// <summary>
    /// A maximum width with height 0 makes an AutoSize label wrap at 1060 pixels and grow downward.
    /// </summary>
    private static Label Hint(string text) => new()
    {
        Text = text, Dock = DockStyle.Top, AutoSize = true, ForeColor = Color.DimGray,
        Padding = new Padding(0, 0, 0, 8), MaximumSize = new Size(1060, 0)
    };

    private static DataGridView Grid() => new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.CellSelect, BackgroundColor = Color.White,
        BorderStyle = BorderStyle.FixedSingle, EditMode = DataGridViewEditMode.EditOnEnter,
        AutoGenerateColumns = false
    };

    /// <summary>
    /// Read-only columns get dark grey text; editable ones get a pale yellow background, the same
    /// shade PaintAccountRow uses for known accounts.
    /// </summary>
    private static DataGridViewTextBoxColumn Col(string header, int weight, bool readOnly = true) => new()
    {
        HeaderText = header, FillWeight = weight, ReadOnly = readOnly,
        SortMode = DataGridViewColumnSortMode.NotSortable,
        DefaultCellStyle = readOnly
            ? new DataGridViewCellStyle { ForeColor = Color.FromArgb(0x3C, 0x3C, 0x3C) }
            : new DataGridViewCellStyle { BackColor = Color.FromArgb(0xFF, 0xFE, 0xF2) }
    };

    private static TabPage Page(string title, params Control[] topToBottom)
    {
        var page = new TabPage(title) { Padding = new Padding(12), BackColor = Paper };
        // WinForms docks in reverse add order; adding bottom-up keeps the natural top-down reading.
        for (var i = topToBottom.Length - 1; i >= 0; i--) page.Controls.Add(topToBottom[i]);
        // The Fill control is kept at the front of the z-order, which WinForms docks last, so it
        // takes only the space the others leave.
        if (topToBottom.Length > 0 && topToBottom[^1].Dock == DockStyle.Fill) topToBottom[^1].BringToFront();
        return page;
    }

    // ====================================================================================
    // screenshots — every tab, the second source page and the database picker, then close

    private async Task RunShotsAsync()
    {
        try
        {
            Directory.CreateDirectory(ShotsDir!);
            // Setting these fields raises their change events, so the period still goes through
            // SetPeriod and its clamping.
            if (ShotsYear > 0) { _year.Value = ShotsYear; _month.SelectedIndex = ShotsMonth - 1; }
            // CheckAsync goes through RunAsync, so a failed check is logged by Notify and the
            // screenshots continue.
            if (HasConn) await CheckAsync();

            if (_result is not null && _company is not null)
            {
                // The issues workbook of the checked month is written beside the screenshots.
                IssuesExport.Write(_company.Name, _result.File.Header.Eik, _result, AccountRows(), _xsdErrors,
                    Path.Combine(ShotsDir!, IssuesExport.FileName(_result)));
            }

            // The partners file is applied after the check, so its changes show on the partners
            // screenshot.
            if (ShotsImport is not null) ApplyPartnersFile(ShotsImport);
            for (var i = 0; i < _tabs.TabPages.Count; i++)
            {
                _tabs.SelectedIndex = i;
                // DoEvents and a 150 ms delay let the selected tab paint before the screen is
                // copied.
                Application.DoEvents();
                await Task.Delay(150);
                using var bmp = new Bitmap(Width, Height);
                // CopyFromScreen copies whatever is on screen at the window's location, so the
                // window has to be visible and uncovered.
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(Location, Point.Empty, Size); // Mono's DrawToBitmap leaves out the child controls
                // The file name joins the 1-based index and the tab Name, so the third tab gives
                // "3-partnyori.png".
                bmp.Save(Path.Combine(ShotsDir!, $"{i + 1}-{_tabs.TabPages[i].Name}.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            // The connection tab with its second source page.
            _tabs.SelectedTab = _tabConnection;
            _sources.SelectedIndex = 1;
            Application.DoEvents();
            await Task.Delay(150);
            {
                using var bmp = new Bitmap(Width, Height);
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(Location, Point.Empty, Size);
                // "5b" puts this shot next to the connection tab's own "5-vrazka.png".
                bmp.Save(Path.Combine(ShotsDir!, "5b-vrazka-drugi.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            _sources.SelectedIndex = 0;

            // The database picker — empty, then with a filter, as the user sees it.
            if (HasConn)
            {
                // The picker is fed a fresh list from the same connection the month check used.
                var dbs = await Task.Run(() => DeltaDb.ListDeltaDatabases(Conn()));
                using var picker = new DatabasePicker(dbs, Conn().Database, Conn().Server, Icon);
                picker.Show(this);
                // Two shots: one with an empty filter, one with ShotsFilter or, failing that,
                // "оод".
                foreach (var (name, filter) in new[] { ("7-izbor-na-baza", ""), ("8-izbor-s-filtar", ShotsFilter ?? "оод") })
                {
                    if (filter.Length > 0)
                        picker.Controls.OfType<TableLayoutPanel>().First().Controls.OfType<TextBox>().First().Text = filter;
                    Application.DoEvents();
                    await Task.Delay(150);
                    using var bmp = new Bitmap(picker.Width, picker.Height);
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(picker.Location, Point.Empty, picker.Size);
                    bmp.Save(Path.Combine(ShotsDir!, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
                picker.Close();
            }
        }
        catch (Exception ex)
        {
            // Any failure is only logged; the form still closes below.
            AppLog.Error("Снимките не станаха", ex);
        }
        // Screenshot runs always end by closing the window.
        Close();
    }
}
