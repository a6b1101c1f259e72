/*
 * Builds one company's check workbook. FileName picks the name, Sheets assembles a list of
 * XlsxSheet objects, and Write hands that list to XlsxWriter to save at a path. A month result
 * adds a to-do sheet, a partners sheet, a controls sheet and, when differences exist, a
 * differences sheet. Non-empty account and schema-error lists each add their own sheet. Every
 * sheet starts with a title row and then a header row, which HeaderRow = 2 marks. Split turns each
 * issue string into the to-do sheet's kind, entity and fix columns.
 */
namespace Saftifikator.Core.Export;

public static class IssuesExport
{
    /// <summary>File name: "EIK_MM_YYYY_proverka.xlsx"; without a period result, the account sheet: "EIK_smetki.xlsx"</summary>
    public static string FileName(string eik, MonthResult? r) => r != null
        ? $"{eik}_{r.Month:00}_{r.Year}_proverka.xlsx"
        : $"{eik}_smetki.xlsx";

    /// <summary>
    /// The EIK comes from the result's own file header, and the result is never null here, so this
    /// overload always gives the period name.
    /// </summary>
    public static string FileName(MonthResult r) => FileName(r.File.Header.Eik, r);

    /// <summary>The month's issues, the partners to fill in, the controls and the differences against Delta Pro.</summary>
    public static void Write(MonthResult r, string path) => XlsxWriter.Write(path, Sheets(r));

    /// <summary>Adds the account map and the schema errors; without a period result — only those.</summary>
    public static void Write(string company, string eik, MonthResult? r,
        IReadOnlyList<AccountRow>? accounts, IReadOnlyList<string>? xsdErrors, string path)
        => XlsxWriter.Write(path, Sheets(company, eik, r, accounts, xsdErrors));

    /// <summary>
    /// Passes no accounts and no schema errors, so only the period sheets are built.
    /// </summary>
    public static List<XlsxSheet> Sheets(MonthResult r) => Sheets(r.File.Header.CompanyName, r.File.Header.Eik, r, null, null);

    public static List<XlsxSheet> Sheets(string company, string eik, MonthResult? r,
        IReadOnlyList<AccountRow>? accounts, IReadOnlyList<string>? xsdErrors)
    {
        // Every sheet title starts with this company-and-EIK prefix.
        string firm = company + ", ЕИК " + eik;
        var sheets = new List<XlsxSheet>();

        if (r != null)
        {
            var period = $"{r.Month:00}.{r.Year}";

            // ── What to fill in before the SAF-T file ─────
            var todo = new XlsxSheet("За попълване", [6, 14, 78, 52]) { HeaderRow = 2 };
            // With no issues the title ends in a "nothing" note; the sheet is still added, holding
            // only its title and header rows.
            todo.Add(new XlsxCell(firm + " — за попълване преди SAF-T файла за " + period +
                (r.Issues.Count == 0 ? ": няма нищо." : ""), XlsxStyle.Title));
            todo.Add(Head("№"), Head("Вид"), Head("Какво"), Head("Какво да се направи"));
            var n = 0;
            foreach (var issue in r.Issues)
            {
                var (kind, entity, fix) = Split(issue);
                // The pre-increment numbers the rows from 1.
                todo.Add((++n).ToString(), kind, entity, fix);
            }
            sheets.Add(todo);

            // ── Partners to fill in — from the file by itself ──────────────
            var enrich = new XlsxSheet("Партньори", [8, 44, 14, 16, 20, 20, 10, 11, 44]) { HeaderRow = 2 };
            enrich.Add(new XlsxCell(firm + " — за попълване преди SAF-T файла за " + period +
                " — партньори. Попълнете жълтите клетки и заредете файла в раздел „Партньори“.", XlsxStyle.Title));
            enrich.Add(Head("Код"), Head("Партньор"), Head("ЕИК"), Head("ДДС №"),
                Head("Идентификатор за НАП"), Head("Град"), Head("Държава"), Head("Свързано лице"), Head("Защо е тук"));
            // Only partners lacking an id or a city are listed, sorted by name with case ignored
            // under the current culture.
            foreach (var p in r.File.PartnerReviews.Where(p => p.NeedsId || p.NeedsCity).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Joins only the reasons that apply, after dropping the nulls. A partner needing
                // both gets its Reason, then "; ", then "няма град". One needing only a city gets
                // just "няма град".
                var why = string.Join("; ", new[] { p.NeedsId ? p.Reason : null, p.NeedsCity ? "няма град" : null }.Where(x => x != null));
                // Cells styled Amount are the ones to fill in, which the title calls the yellow
                // cells; the others keep the Normal style.
                enrich.Add(p.CompanyID.ToString(), p.Name, p.Bulstat, p.VatNumber,
                    new XlsxCell(p.Id, p.NeedsId ? XlsxStyle.Amount : XlsxStyle.Normal),
                    new XlsxCell(p.City, p.NeedsCity ? XlsxStyle.Amount : XlsxStyle.Normal),
                    p.Country, p.RelatedParty ? "да" : "", why);
            }
            // Rows already holds the title and header rows, so more than two means at least one
            // partner was listed; otherwise the sheet is left out.
            if (enrich.Rows.Count > 2) sheets.Add(enrich);
        }
        if (accounts is { Count: > 0 })
        {
            // Rows with a non-empty Attention are the ones the title reports as needing action.
            var attention = accounts.Count(a => a.Attention.Length > 0);
            var chart = new XlsxSheet("Сметки", [12, 44, 10, 44, 34, 30]) { HeaderRow = 2 };
            chart.Add(new XlsxCell($"{firm} — карта на сметките към номенклатурата на НАП: {accounts.Count} сметки, за действие {attention}.", XlsxStyle.Title));
            chart.Add(Head("Делта Про"), Head("Наименование"), Head("По НАП"), Head("Наименование по НАП"), Head("Откъде е съответствието"), Head("За действие"));
            foreach (var a in accounts)
            {
                var style = a.Attention.Length > 0 ? XlsxStyle.Amount : XlsxStyle.Normal; // highlights the NRA account and the action
                chart.Add(new XlsxCell(a.Number), new XlsxCell(a.Description),
                    new XlsxCell(a.Nra, style), new XlsxCell(a.NraName),
                    new XlsxCell(a.Source), new XlsxCell(a.Attention, style));
            }
            sheets.Add(chart);
        }
        // This second check on r puts the controls and differences sheets after the account map in
        // the workbook's sheet order.
        if (r != null)
        {
            // ── Controls — the file's totals vs Delta's ────────────────
            var controls = new XlsxSheet("Проверки", [62, 16, 16, 14, 10]) { HeaderRow = 2 };
            // Counts failed controls; zero gives the "all pass" title, and any other count is
            // shown with the word for "with a difference".
            int differ = r.Controls.Count(c => !c.Ok);
            controls.Add(new XlsxCell($"{firm} — проверки на SAF-T файла за {r.Month:00}.{r.Year} срещу Делта Про: " +
                (differ == 0 ? "всички минават." : $"{differ} с разлика."), XlsxStyle.Title));
            controls.Add(Head("Проверка"), Head("Във файла"), Head("В Делта Про"), Head("Разлика"), Head("Наред"));
            foreach (var c in r.Controls)
                controls.Add(c.What, XlsxCell.Amount(c.Ours), XlsxCell.Amount(c.Delta), XlsxCell.Amount(c.Diff),
                    c.Ok ? new XlsxCell("да") : new XlsxCell("НЕ", XlsxStyle.Amount));
            // The note, when present, becomes a single-cell last row below the controls.
            if (r.VatFilesNote != null) controls.Add(new XlsxCell(r.VatFilesNote));
            sheets.Add(controls);

            // ── The balance differences — account by account and customer/supplier by customer/supplier ─────
            if (r.File.Differences.Count > 0)
            {
                var diffs = new XlsxSheet("Разлики", [24, 12, 40, 16, 14, 16, 14, 14, 60]) { HeaderRow = 2 };
                diffs.Add(new XlsxCell($"{firm} — разлики между SAF-T файла за {r.Month:00}.{r.Year} и Делта Про: {r.File.Differences.Count}.", XlsxStyle.Title));
                diffs.Add(Head("Проверка"), Head("Вид"), Head("Сметка / документ"), Head("Във файла: основа или салдо"),
                    Head("Във файла: ДДС"), Head("В Делта Про: основа или салдо"), Head("В Делта Про: ДДС"),
                    Head("Разлика"), Head("Бележка"));
                // A missing side counts as zero in the difference. For example, a file amount of
                // 100 with VAT 20, against an amount of 100 with no VAT on the other side, gives
                // 100 + 20 − 100 − 0 = 20.
                foreach (var d in r.File.Differences)
                    diffs.Add(d.Check, d.Kind, d.Item, XlsxCell.Amount(d.OursAmount), XlsxCell.Amount(d.OursVat),
                        XlsxCell.Amount(d.DeltaAmount), XlsxCell.Amount(d.DeltaVat),
                        // The difference between the sides: the file's amount and VAT less Delta's.
                        XlsxCell.Amount((d.OursAmount ?? 0) + (d.OursVat ?? 0) - (d.DeltaAmount ?? 0) - (d.DeltaVat ?? 0)), d.Note);
                sheets.Add(diffs);
            }
        }
        if (xsdErrors is { Count: > 0 })
        {
            var schema = new XlsxSheet("Схема на НАП", [6, 150]) { HeaderRow = 2 };
            schema.Add(new XlsxCell($"{firm} — грешки на записания файл по схемата на НАП (XSD): {xsdErrors.Count}. Изпратете ги на поддръжката.", XlsxStyle.Title));
            schema.Add(Head("№"), Head("Грешка"));
            // Errors are numbered from 1 in the order given.
            for (var i = 0; i < xsdErrors.Count; i++) schema.Add((i + 1).ToString(), xsdErrors[i]);
            sheets.Add(schema);
        }
        return sheets;
    }

    /// <summary>
    /// A header-row cell: the text in the Header style.
    /// </summary>
    static XlsxCell Head(string text) => new(text, XlsxStyle.Header);

    /// <summary>Splits an issue into its kind, the entity and the fix.</summary>
    public static (string Kind, string Entity, string Fix) Split(string issue)
    {
        // The kind comes from an ordinal prefix test on the trimmed text, tried in order. The
        // first match wins, and text matching none becomes "Друго".
        var text = issue.Trim();
        var kind = text.StartsWith("Партньор", StringComparison.Ordinal) ? "Партньор"
            : text.StartsWith("Сметка", StringComparison.Ordinal) ? "Сметка"
            : text.StartsWith("Документ", StringComparison.Ordinal) ? "Документ"
            : text.StartsWith("Фирмата", StringComparison.Ordinal) || text.StartsWith("Лице за контакт", StringComparison.Ordinal) ? "Фирма"
            : text.StartsWith("POKUPKI.txt", StringComparison.Ordinal) || text.StartsWith("PRODAGBI.txt", StringComparison.Ordinal) ? "ДДС файлове"
            : "Друго";

        // The last " — " is the split point, so earlier dashes stay in the entity. For example,
        // "Сметка 411 — няма съответствие" gives the entity "Сметка 411" and the fix "Няма
        // съответствие". With no separator, or one at the very start, the whole text becomes the
        // entity and the fix is empty.
        var dash = text.LastIndexOf(" — ", StringComparison.Ordinal);
        if (dash <= 0) return (kind, text, "");
        var fix = text[(dash + 3)..].Trim();
        // The length check keeps an issue that ends in the separator from indexing an empty fix.
        // char.ToUpper capitalises under the current culture.
        if (fix.Length > 0) fix = char.ToUpper(fix[0]) + fix[1..];
        return (kind, text[..dash].TrimEnd(), fix);
    }
}
