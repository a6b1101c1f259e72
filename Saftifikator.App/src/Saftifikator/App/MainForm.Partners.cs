/*
 * Shows the partner reviews of the checked month in an editable grid, fills it from a returned
 * spreadsheet, and saves the edits as overrides in the company profile. FillPartners rebuilds the
 * grid from _result, and each row keeps its PartnerReview in Tag. ApplyPartnersFile and
 * SavePartners both walk the grid rows and reach their partner through that Tag. Imported values
 * change only the cells, marked with FromFile, until SavePartners copies them into _profile.
 * SaveProfile then writes the profile and clears the checked month, so the user has to check
 * again.
 */
using Saftifikator.Core;
using Saftifikator.Core.Export;
using Saftifikator.Core.Model;
using Saftifikator.Core.Profile;
using System.Drawing;
using System.Linq;

namespace Saftifikator.App;

/// <summary>
/// The partners table; cells taken from an applied Excel file are green and stay unsaved
/// until the user saves them.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Column indexes used below: 3 identifier, 4 city, 5 country, 6 related-party checkbox, 7
    /// reason. Only columns 3 to 6 are editable.
    /// </summary>
    private readonly DataGridView _partners = Grid();
    private readonly CheckBox _partnersOnlyOpen = new() { Text = "Само тези за попълване", Checked = true,
        AutoSize = true, Margin = new Padding(8, 6, 0, 0) };
    private readonly Label _partnersState = new() { AutoSize = true, Margin = new Padding(12, 7, 0, 0) };

    /// <summary>
    /// Background of cells changed by an imported file; the same green as the update bar.
    /// </summary>
    private static readonly Color FromFile = Color.FromArgb(0xDD, 0xF1, 0xE4);

    private TabPage BuildPartnersTab()
    {
        _partners.Columns.Add(Col("Партньор", 30));
        _partners.Columns.Add(Col("ЕИК", 11));
        _partners.Columns.Add(Col("ДДС №", 13));
        _partners.Columns.Add(Col("За НАП", 15, readOnly: false));
        _partners.Columns.Add(Col("Град", 14, readOnly: false));
        _partners.Columns.Add(Col("Държ.", 6, readOnly: false));
        _partners.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Свързано", FillWeight = 8 });
        _partners.Columns.Add(Col("Защо е тук", 22));
        // Toggling the filter rebuilds the grid, so unsaved edits in the rows are lost.
        _partnersOnlyOpen.CheckedChanged += (_, _) => FillPartners();

        var page = Page("Партньори",
            Row(Btn("Запази", (_, _) => SavePartners(), primary: true),
                Btn("Експорт в Excel", (_, _) => ExportIssues()),
                Btn("Зареди от Excel…", (_, _) => ImportPartners()),
                _partnersOnlyOpen, _partnersState),
            Hint("Тук са партньорите от проверения месец. НАП иска за всеки идентификатор от вида „10“ + ЕИК, „11“ + ДДС номер от ЕС, „13“ + ЕГН или „15“ + вътрешен код, както и град и държава. "
                 + "Програмата предлага; потвърдете или поправете в жълтите колони и натиснете „Запази“, после „Провери“ отново. Най-добре е липсващият град да се въведе в самата Делта Про."),
            Hint("Когато са много: „Експорт в Excel“ (тук или в раздел „Месец“) записва тези за попълване във файл; "
                 + "попълнете жълтите клетки в него и го върнете със „Зареди от Excel…“. "
                 + "Записаното се пази в профила на фирмата (папката му е в раздел „Връзка“), не в базата на Делта Про."),
            _partners);
        page.Name = "partnyori";
        return page;
    }

    private void FillPartners()
    {
        _partners.Rows.Clear();
        // With no result the list is empty, so the grid is simply cleared.
        var all = _result?.File.PartnerReviews ?? new List<PartnerReview>();
        // "Open" means missing an identifier or a city. It is counted over all partners, whatever
        // the filter shows.
        var open = all.Where(p => p.NeedsId || p.NeedsCity).ToList();
        // Rows are sorted by name; the checkbox chooses between only the open partners and all of
        // them.
        foreach (var p in (_partnersOnlyOpen.Checked ? open : all).OrderBy(p => p.Name))
        {
            // Rows.Add returns the new row's index. The reason column joins the parts that apply,
            // so a partner missing both shows its Reason, then "; ", then "няма град".
            var r = _partners.Rows[_partners.Rows.Add(
                p.Name, p.Bulstat, p.VatNumber, p.Id, p.City, p.Country, p.RelatedParty,
                string.Join("; ", new[] { p.NeedsId ? p.Reason : null, p.NeedsCity ? "няма град" : null }.Where(x => x is not null)))];
            // The Tag links the row back to its review; rows without one are skipped by the import
            // and the save.
            r.Tag = p;

            // Only the cells that still need input turn amber, on top of the pale yellow of the
            // editable columns.
            if (p.NeedsId) r.Cells[3].Style.BackColor = AmberBack;
            if (p.NeedsCity) r.Cells[4].Style.BackColor = AmberBack;
        }
        _partnersState.Text = _result is null ? "Натиснете „Провери“ в раздел „Месец“."
            : open.Count == 0 ? $"Всички {all.Count} партньори са наред."
            : $"За попълване: {open.Count} от {all.Count}.";
        // Green needs both a result and nothing open. With no result, open.Count is also 0, but
        // the label stays amber.
        _partnersState.ForeColor = open.Count == 0 && _result is not null ? Green : Amber;
    }

    /// <summary>
    /// Lets the user pick a filled-in export and applies it to the table below, unsaved.
    /// </summary>
    private void ImportPartners()
    {
        if (_result is null) { Notify("Първо натиснете „Провери“ в раздел „Месец“."); return; }

        // The expected path is the workbook ExportIssues writes for this month in the company
        // folder. The dialog starts there only if that folder or file exists.
        var folder = AppPaths.OutputFor(_settings.EffectiveOutputFolder, _result.File.Header.Eik);
        var expected = Path.Combine(folder, IssuesExport.FileName(_result));

        using var dlg = new OpenFileDialog
        {
            Title = "Попълненият файл от „Експорт в Excel“",
            Filter = "Excel файл (*.xlsx)|*.xlsx",
            CheckFileExists = true
        };
        if (Directory.Exists(folder)) dlg.InitialDirectory = folder;
        if (File.Exists(expected)) dlg.FileName = Path.GetFileName(expected);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // The chosen file is applied at once but not saved.
        ApplyPartnersFile(dlg.FileName);
    }

    private void ApplyPartnersFile(string path)
    {
        if (_result is null) return;
        PartnersImport.FileData data;
        // Errors from the file's own checks show their message as they are. I/O, archive and XML
        // errors from reading the .xlsx are logged and get one general message.
        try { data = PartnersImport.Read(path); }
        catch (PartnersImport.PartnersFileException ex) { Notify(ex.Message, warning: true); return; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            AppLog.Error("Excel файлът с партньорите не се прочете: " + path, ex);
            Notify("Файлът не може да се прочете. Трябва да е .xlsx, записан с „Експорт в Excel“ и попълнен в Excel или LibreOffice.\n\n" + path, warning: true);
            return;
        }

        // A file meant for another company is never put into this one.
        var eik = _result.File.Header.Eik;
        // A file without an EIK is accepted; only a different EIK stops the import.
        if (data.Eik is not null && data.Eik != eik)
        {
            Notify($"Файлът е за фирма с ЕИК {data.Eik}, а отворената е с ЕИК {eik}. Нищо не е заредено.", warning: true);
            return;
        }

        _partners.EndEdit();   // an open cell edit must not be overwritten by the value below
        int nId = 0, nCity = 0, nCountry = 0, nRelated = 0;
        // The file rows that matched a partner on screen; the rest are counted as skipped.
        var onScreen = new HashSet<PartnersImport.Row>();
        // Rows hidden by the filter are not in the grid, so their file rows end up counted as
        // skipped.
        foreach (DataGridViewRow row in _partners.Rows)
        {
            if (row.Tag is not PartnerReview p) continue;
            // A screen partner with no matching file row is left unchanged.
            if (PartnersImport.Match(data.Rows, p) is not { } src) continue;
            onScreen.Add(src);
            // Only what differs from the screen is taken.
            var diff = PartnersImport.Diff(src,
                CellText(row, 3),
                CellText(row, 4),
                CellText(row, 5).ToUpperInvariant(),
                row.Cells[6].Value is bool r && r);
            // Diff is given the current cells, read the same way SavePartners reads them: trimmed,
            // with the country in capitals. Each non-null part is a new value, which is written
            // into the cell and coloured. The counters are per column, so one row can add to
            // several of them.
            if (diff.Id is not null) { row.Cells[3].Value = diff.Id; row.Cells[3].Style.BackColor = FromFile; nId++; }
            if (diff.City is not null) { row.Cells[4].Value = diff.City; row.Cells[4].Style.BackColor = FromFile; nCity++; }
            if (diff.Country is not null) { row.Cells[5].Value = diff.Country; row.Cells[5].Style.BackColor = FromFile; nCountry++; }
            if (diff.Related is { } rel) { row.Cells[6].Value = rel; row.Cells[6].Style.BackColor = FromFile; nRelated++; }
        }

        // A file row is counted once even if several screen rows matched it; 10 file rows with 7
        // matched gives 3 skipped.
        var missed = data.Rows.Count - onScreen.Count;
        var changed = new List<string>();
        if (nCity > 0) changed.Add($"градове — {nCity}");
        if (nId > 0) changed.Add($"идентификатори — {nId}");
        if (nCountry > 0) changed.Add($"държави — {nCountry}");
        if (nRelated > 0) changed.Add($"свързани лица — {nRelated}");
        // Singular wording for one skipped row, plural otherwise; empty when nothing was skipped.
        var outside = missed == 0 ? ""
            : $"\n\n{missed} {(missed == 1 ? "ред от файла не е" : "реда от файла не са")} "
                + "сред партньорите на екрана (друг месец, вече попълнени или скрити от „Само тези за попълване“) — пропуснати са.";

        AppLog.Info($"Зареден Excel файл с партньори {path}: {data.Rows.Count} реда; "
            + $"{string.Join(", ", changed)}; извън екрана {missed}.");
        // When nothing changed, the state label keeps its previous text.
        if (changed.Count == 0) { Notify("Във файла няма нищо ново за партньорите на екрана." + outside); return; }

        // The label marks the changes as unsaved until SavePartners runs.
        _partnersState.Text = "От файла (незаписано): " + string.Join(", ", changed) + ".";
        _partnersState.ForeColor = Amber;
        Notify("От файла са взети: " + string.Join("; ", changed)
            + ".\n\nОтбелязани са в зелено и още НЕ са записани — прегледайте ги и натиснете „Запази“." + outside);
    }

    /// <summary>
    /// Saves the edits to the partners section of the company profile, not to Делта Про,
    /// whose data this tool does not change.
    /// </summary>
    private void SavePartners()
    {
        // Both a profile and a checked month are needed, since the rows come from the result.
        if (_profilePath is null || _result is null) { Notify("Първо натиснете „Провери“ в раздел „Месец“."); return; }
        _partners.EndEdit();     // a value still being typed in a cell is saved too

        int saved = 0;
        foreach (DataGridViewRow row in _partners.Rows)
        {
            if (row.Tag is not PartnerReview p) continue;

            // Cells are read the same way ApplyPartnersFile compares them.
            var id = CellText(row, 3);
            var city = CellText(row, 4);
            var country = CellText(row, 5).ToUpperInvariant();
            var related = row.Cells[6].Value is bool b && b;
            // Overrides are keyed by the partner's CompanyID as text.
            var code = p.CompanyID.ToString();

            // An existing override is reused, so fields not taken below keep their saved values.
            _profile.Partners.TryGetValue(code, out var o);
            o ??= new PartnerOverride();
            var any = false;
            // An id is taken only when it is longer than 2 characters, and only when the partner
            // needs one or the id differs; "1012345" qualifies, "10" does not. A city is taken
            // when non-empty and different, a country when exactly two letters and different, and
            // the related flag whenever it differs. A blank cell never clears a saved override.
            if (id.Length > 2 && (p.NeedsId || id != p.Id)) { o.Id = id; any = true; }
            if (city.Length > 0 && city != p.City) { o.City = city; any = true; }
            if (country.Length == 2 && country != p.Country) { o.Country = country; any = true; }
            if (related != p.RelatedParty) { o.RelatedParty = related; any = true; }
            // A row with nothing taken leaves the profile as it was, even if an override already
            // exists for it.
            if (!any) continue;

            _profile.Partners[code] = o;
            saved++;
        }

        // SaveProfile runs even when nothing was taken, and it still clears a checked month on
        // screen.
        SaveProfile();
        Notify(saved == 0 ? "Няма промени за запис."
            : $"Записани са {saved} партньора. Натиснете „Провери“ в раздел „Месец“, за да влязат във файла.");
    }
}
