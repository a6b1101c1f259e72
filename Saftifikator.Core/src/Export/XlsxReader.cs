/*
 * Reads the cell text of every worksheet in an .xlsx file by opening it as a zip archive and
 * parsing its XML parts with LINQ to XML. Read loads the shared-string table first. It then
 * resolves each sheet listed in workbook.xml to its part through the workbook relationships and
 * hands that part to Rows. Rows places cells by their addresses, using Column. Formulas are not
 * evaluated, so a cell yields whatever value is stored in it.
 */
namespace Saftifikator.Core.Export;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// Cells without formulas: no Microsoft.Office.Interop and no NuGet package.
/// </summary>
public static class XlsxReader
{
    /// <summary>
    /// Main spreadsheet namespace, used for the sheet, row, cell and string elements.
    /// </summary>
    private static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Namespace of the r:id attribute that links a sheet entry to its relationship.
    /// </summary>
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of the Relationship elements in the .rels part.
    /// </summary>
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Largest row number and column count of an Excel worksheet.</summary>
    private const int MaxRows = 1_048_576;
    private const int MaxColumns = 16_384;

    public static List<Sheet> Read(string path)
    {
        // The share flags let the file be opened even while another process has it open for
        // writing or deletion.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);

        var shared = new List<string>();
        // The shared-string table is optional. Without it, every "s" cell reads as "".
        if (Find(zip, @"xl/sharedStrings.xml") is { } ss)
            foreach (var si in Load(ss).Root!.Elements(M + "si"))
                shared.Add(Text(si));

        var workbook = Load(Find(zip, @"xl/workbook.xml")
            ?? throw new InvalidDataException("Файлът не е Excel книга (.xlsx)."));

        var rels = new Dictionary<string, string>();
        // Maps each relationship Id to its Target path. With no .rels part, the map stays empty
        // and every sheet is skipped.
        if (Find(zip, @"xl/_rels/workbook.xml.rels") is { } relsEntry)
            foreach (var r in Load(relsEntry).Root!.Elements(P + "Relationship"))
                rels[(string)r.Attribute("Id")!] = (string)r.Attribute("Target")!;

        var result = new List<Sheet>();
        foreach (var sh in workbook.Descendants(M + "sheet"))
        {
            string? rid = (string?)sh.Attribute(R + "id");
            if (rid == null || !rels.TryGetValue(rid, out string? target))
                continue;
            // Targets are relative to the xl folder unless they start with '/'. For example,
            // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
            string part = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            if (Find(zip, part) is not { } entry)
                continue;

            result.Add(new Sheet(
                (string?)sh.Attribute("name") ?? "",
                Rows(Load(entry), shared)));
        }
        return result;
    }

    /// <summary>Rows of one sheet. Each cell is placed under its own address (“r”), gaps are filled with empty cells.</summary>
    private static List<string[]> Rows(XDocument sheet, List<string> shared)
    {
        var rows = new List<string[]>();
        foreach (var row in sheet.Descendants(M + "row"))
        {
            // A row without "r" takes the next number. Missing rows before r are filled with empty
            // arrays, so rows[r-1] holds row r.
            int r = (int?)row.Attribute("r") ?? rows.Count + 1;
            if (r > MaxRows)
                throw new InvalidDataException("Файлът съдържа ред извън границите на Excel лист.");
            while (rows.Count < r - 1) rows.Add(Array.Empty<string>());

            var cells = new List<string>();
            foreach (var c in row.Elements(M + "c"))
            {
                // A cell without a usable reference goes right after the previous one. Skipped
                // columns before it are padded with "".
                int col = Column((string?)c.Attribute("r")) ?? cells.Count;
                while (cells.Count < col) cells.Add("");

                // A shared-string index out of range gives "". A true boolean reads as "да", which
                // PartnersImport.IsYes accepts.
                string value = (string?)c.Attribute("t") switch
                {
                    "s"         => c.Element(M + "v")?.Value is string v
                                    && int.TryParse(v, out int i) && i >= 0 && i < shared.Count
                                       ? shared[i] : "",
                    "inlineStr" => Text(c.Element(M + "is") ?? new XElement(M + "is")),
                    "b"         => c.Element(M + "v")?.Value == "1" ? "да" : "",
                    _           => c.Element(M + "v")?.Value ?? "",
                };
                // A later cell in the same column overwrites the earlier value.
                if (col < cells.Count) cells[col] = value;
                else cells.Add(value);
            }
            rows.Add(cells.ToArray());
        }
        return rows;
    }

    /// <summary>Concatenation of the text of the shared string and of the inline one.</summary>
    private static string Text(XElement si) =>
        string.Concat(si.Elements(M + "t").Select(t => t.Value)
            .Concat(si.Elements(M + "r").SelectMany(r => r.Elements(M + "t")).Select(t => t.Value)));

    /// <summary>Reference A1–“A” = 0, Z = 25, AA = 26.</summary>
    private static int? Column(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        int n = 0;
        int i = 0;
        for (; i < reference.Length && char.IsLetter(reference[i]); i++)
        {
            // Letters are read as base-26 digits with A=1. For "AB1", A gives 1, then 1*26+2 = 28,
            // which is returned as 27. The first digit ends the loop.
            n = n * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
            if (n < 1 || n > MaxColumns)
                throw new InvalidDataException("Файлът съдържа колона извън границите на Excel лист.");
        }
        // A reference with no leading letters gives null, so the caller falls back to the next
        // free position.
        return i == 0 ? null : n - 1;
    }

    /// <summary>
    /// Entry names are compared ignoring case, with backslashes treated as slashes.
    /// </summary>
    private static ZipArchiveEntry? Find(ZipArchive zip, string name) =>
        zip.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase));

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using Stream s = entry.Open();
        return XDocument.Load(s);
    }

    public sealed record Sheet(string Name, List<string[]> Rows);
}
