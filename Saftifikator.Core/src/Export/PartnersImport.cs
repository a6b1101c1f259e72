/*
 * Reads a partner list from an .xlsx workbook through XlsxReader, finds the header row by its
 * partner-name and city columns, and turns each row below it into a Row record. Match then picks
 * the Row that belongs to a given PartnerReview. Diff compares that Row with the values currently
 * shown and keeps only the fields worth changing. The class holds no state: Match and Diff work on
 * the records that Read returns.
 */
namespace Saftifikator.Core.Export;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Saftifikator.Core.Model;
using Saftifikator.Core.Nomenclature;

/// <summary>
/// Data from a file exported for the partner list.
/// </summary>
public static class PartnersImport
{
    public static FileData Read(string path)
    {
        foreach (var sheet in XlsxReader.Read(path))
        {
            // Only the first ten rows of each sheet are tried as the header. The first sheet and
            // row that have both required columns are used, and later sheets are never read.
            for (int headPos = 0; headPos < Math.Min(sheet.Rows.Count, 10); headPos++)
            {
                string[] head = sheet.Rows[headPos].Select(c => c.Trim()).ToArray();

                int colName = Find(head, "Партньор");
                int colCity = Find(head, "Град");
                if (colName < 0 || colCity < 0)
                    continue;

                // An optional column that is missing yields -1 here, and Cell then returns "" for
                // it.
                int colCode = Find(head, "Код");
                int colEik = Find(head, "ЕИК");
                int colId = Find(head, "Идентификатор");
                int colCountry = Find(head, "Държава");
                int colRelated = Find(head, "Свързано");

                // The company's own EIK is taken from the rows above the header, from text with
                // that label followed by 9 to 13 digits. The first hit is kept and null stays if
                // none is found.
                string? eik = null;
                foreach (var cell in sheet.Rows.Take(headPos).SelectMany(r => r))
                    if (Regex.Match(cell, @"ЕИК\s+(\d{9,13})") is { Success: true } m)
                    { eik = m.Groups[1].Value; break; }

                var rows = new List<Row>();
                foreach (string[] row in sheet.Rows.Skip(headPos + 1))
                {
                    string Cell(int i) => i >= 0 && i < row.Length ? row[i].Trim() : "";

                    // Rows with neither a name nor a code are skipped as blank or footer lines.
                    if (Cell(colName).Length == 0 && Cell(colCode).Length == 0)
                        continue;

                    // Whole drops any decimal part, so a code read as "123.0" parses to 123.
                    // Non-numeric text leaves Code null.
                    int? code = int.TryParse(Whole(Cell(colCode)), out int c) ? c : null;

                    rows.Add(new Row(
                        code,
                        Cell(colName),
                        PartnerId.Digits(Cell(colEik)),
                        Cell(colId).Replace(" ", "").ToUpperInvariant(),
                        Cell(colCity),
                        Cell(colCountry).ToUpperInvariant(),
                        colRelated >= 0 ? IsYes(Cell(colRelated)) : null));
                }

                return new FileData(eik, rows);
            }
        }

        throw new PartnersFileException(
            "Във файла няма лист с колони „Партньор“ и „Град“. Изберете файла, записан с „Експорт в Excel“.");
    }

    public static Row? Match(IEnumerable<Row> rows, PartnerReview p)
    {
        string eik = PartnerId.Digits(p.Bulstat);
        foreach (Row r in rows)
        {
            bool byName = string.Equals(r.Name, p.Name.Trim(), StringComparison.CurrentCultureIgnoreCase);
            bool byEik = eik.Length > 0 && r.Eik == eik;
            // A row with a code must match the company ID and also the name or the EIK. A row
            // without a code needs the name plus a matching EIK, or no EIK on either side. The
            // first row that qualifies is returned.
            if (r.Code is int code
                ? code == p.CompanyID && (byName || byEik)
                : byName && (byEik || (eik.Length == 0 && r.Eik.Length == 0)))
                return r;
        }
        return null;
    }

    /// <summary>
    /// Each field stays null unless the file holds a usable value that differs from the shown one:
    /// an Id longer than two characters, a Country of exactly two letters, and Related only when
    /// that column existed.
    /// </summary>
    public static Change Diff(Row r, string shownId, string shownCity,
        string shownCountry, bool shownRelated) =>
        new(
            Id:      r.Id.Length > 2 && r.Id != shownId ? r.Id : null,
            City:    r.City.Length > 0 && r.City != shownCity ? r.City : null,
            Country: r.Country.Length == 2 && r.Country.All(char.IsLetter)
                     && r.Country != shownCountry ? r.Country : null,
            Related: r.Related is { } b && b != shownRelated ? b : null);

    /// <summary>
    /// Matches by prefix, ignoring case. When several headers start with the text, the leftmost one
    /// wins.
    /// </summary>
    private static int Find(string[] head, string starts) =>
        Array.FindIndex(head, c => c.StartsWith(starts, StringComparison.CurrentCultureIgnoreCase));

    private static string Whole(string s) =>
        s.Contains('.') ? s[..s.IndexOf('.')] : s;

    /// <summary>
    /// Lowercases with the Bulgarian culture before comparing with the accepted yes-words.
    /// </summary>
    private static bool IsYes(string s) =>
        s.ToLower(CultureInfo.GetCultureInfo("bg-BG")) is
            "да" or "yes" or "true" or "1" or "x" or "y" or "х";

    public sealed record Row(int? Code, string Name, string Eik, string Id,
        string City, string Country, bool? Related);

    public sealed record FileData(string? Eik, List<Row> Rows);

    public sealed record Change(string? Id, string? City, string? Country, bool? Related)
    {
        public bool Any => Id != null || City != null || Country != null || Related != null;
    }

    public sealed class PartnersFileException(string message) : Exception(message);
}
