/*
 * Builds a minimal .xlsx package by writing each XML part straight into a zip: content types,
 * package and workbook relationships, one styles part and one worksheet part per sheet. Sheets are
 * numbered from 1 in list order, and that number ties the part name sheet{i}.xml, the sheetId and
 * the relationship id rId{i} together. Each cell refers to its XlsxStyle by index, so the order of
 * cellXfs in Styles must match the enum's order.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace Saftifikator.Core.Export;

/// <summary>
/// Writes <see cref="XlsxSheet"/>s as an .xlsx package (SpreadsheetML in a zip), with no NuGet package:
/// text as inline strings, numbers as numbers, the five <see cref="XlsxStyle"/>s as cell formats and the rows
/// down to the header frozen.
/// </summary>
public static class XlsxWriter
{
    /// <summary>
    /// M holds the workbook, sheet and style elements; R is used for the r:id attributes; P and CT
    /// are the package-level relationship and content-type namespaces; Rel is the prefix of every
    /// relationship Type.
    /// </summary>
    static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace CT = "http://schemas.openxmlformats.org/package/2006/content-types";
    const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

    /// <summary>Replaces the file when it exists.</summary>
    public static void Write(string path, IReadOnlyList<XlsxSheet> sheets)
    {
        // FileMode.Create truncates an existing file, and the zip's central directory is written
        // only when the archive is disposed at the end of Write.
        using var zip = new ZipArchive(new FileStream(path, FileMode.Create, FileAccess.Write), ZipArchiveMode.Create);
        // With an empty list no sheet parts are written, and the styles relationship becomes rId1.
        var n = Enumerable.Range(1, sheets.Count);

        // The Default entries cover .rels and .xml files by extension; the Overrides give the
        // workbook, the styles and each sheet their specific content types.
        Part(zip, "[Content_Types].xml", new XElement(CT + "Types",
            new XElement(CT + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(CT + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(CT + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
            new XElement(CT + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
            n.Select(i => new XElement(CT + "Override", new XAttribute("PartName", $"/xl/worksheets/sheet{i}.xml"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))));
        // The root relationship marks the workbook as the officeDocument, which is where a reader
        // starts.
        Part(zip, "_rels/.rels", new XElement(P + "Relationships", Relationship("rId1", "officeDocument", "xl/workbook.xml")));
        // The r prefix is declared on the root so that each sheet's id attribute is written as
        // r:id.
        Part(zip, "xl/workbook.xml", new XElement(M + "workbook", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName),
            new XElement(M + "sheets", n.Select(i => new XElement(M + "sheet", new XAttribute("name", sheets[i - 1].Name),
                new XAttribute("sheetId", i), new XAttribute(R + "id", $"rId{i}"))))));
        // For example, two sheets give rId1 and rId2 for the sheets and rId3 for styles, so the
        // ids never clash.
        Part(zip, "xl/_rels/workbook.xml.rels", new XElement(P + "Relationships",
            n.Select(i => Relationship($"rId{i}", "worksheet", $"worksheets/sheet{i}.xml")),
            Relationship($"rId{sheets.Count + 1}", "styles", "styles.xml")));
        Part(zip, "xl/styles.xml", Styles());
        foreach (var i in n) Part(zip, $"xl/worksheets/sheet{i}.xml", Sheet(sheets[i - 1]));
    }

    static XElement Relationship(string id, string type, string target) =>
        new(P + "Relationship", new XAttribute("Id", id), new XAttribute("Type", Rel + type), new XAttribute("Target", target));

    static void Part(ZipArchive zip, string name, XElement root)
    {
        // The entry stream is disposed before the next entry is created, because a zip in Create
        // mode allows only one open entry at a time.
        using var stream = zip.CreateEntry(name).Open();
        new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root).Save(stream);
    }

    /// <summary>Cell formats in XlsxStyle order: Normal, Header (bold on grey), ToFill (yellow), Title (bold, larger), Amount (#,##0.00 on yellow).</summary>
    static XElement Styles()
    {
        // Fonts are used by index: 0 is plain 11 pt, 1 is bold 11 pt and 2 is bold 13 pt.
        XElement Font(bool bold, int size) => new(M + "font", bold ? new XElement(M + "b") : null, new XElement(M + "sz", new XAttribute("val", size)), new XElement(M + "name", new XAttribute("val", "Calibri")));
        // The fills list starts with the reserved none and gray125, so the grey fill is index 2
        // and the yellow one is index 3.
        XElement Fill(string? rgb) => new(M + "fill", rgb is null
            ? new XElement(M + "patternFill", new XAttribute("patternType", "none"))
            : new XElement(M + "patternFill", new XAttribute("patternType", "solid"), new XElement(M + "fgColor", new XAttribute("rgb", rgb))));
        // Number format 0 is General and the built-in format 4 is #,##0.00. Every style wraps text
        // and aligns it to the top.
        XElement Xf(int numFmt, int font, int fill) => new(M + "xf", new XAttribute("numFmtId", numFmt), new XAttribute("fontId", font),
            new XAttribute("fillId", fill), new XAttribute("borderId", 0), new XAttribute("applyFont", 1), new XAttribute("applyFill", 1),
            new XAttribute("applyNumberFormat", 1), new XElement(M + "alignment", new XAttribute("vertical", "top"), new XAttribute("wrapText", 1)));
        return new XElement(M + "styleSheet",
            new XElement(M + "fonts", Font(false, 11), Font(true, 11), Font(true, 13)),
            new XElement(M + "fills", Fill(null), new XElement(M + "fill", new XElement(M + "patternFill", new XAttribute("patternType", "gray125"))),
                Fill("FFD9D9D9"), Fill("FFFFF2CC")),
            new XElement(M + "borders", new XElement(M + "border")),
            new XElement(M + "cellStyleXfs", new XElement(M + "xf")),
            new XElement(M + "cellXfs", Xf(0, 0, 0), Xf(0, 1, 2), Xf(0, 0, 3), Xf(0, 2, 0), Xf(4, 0, 3)));
    }

    /// <summary>
    /// ySplit freezes rows 1 to HeaderRow, and topLeftCell starts the scrolling pane on the next
    /// row; a HeaderRow of 3 gives A4.
    /// </summary>
    static XElement Sheet(XlsxSheet sheet) => new(M + "worksheet",
        new XElement(M + "sheetViews", new XElement(M + "sheetView", new XAttribute("workbookViewId", 0),
            new XElement(M + "pane", new XAttribute("ySplit", sheet.HeaderRow), new XAttribute("topLeftCell", $"A{sheet.HeaderRow + 1}"),
                new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen")))),
        sheet.ColumnWidths.Length == 0 ? null : new XElement(M + "cols", sheet.ColumnWidths.Select((w, i) => new XElement(M + "col",
            new XAttribute("min", i + 1), new XAttribute("max", i + 1), new XAttribute("width", w.ToString(CultureInfo.InvariantCulture)), new XAttribute("customWidth", 1)))),
        new XElement(M + "sheetData", sheet.Rows.Select((row, r) => new XElement(M + "row", new XAttribute("r", r + 1),
            row.Select((cell, c) => Cell(cell, $"{Column(c)}{r + 1}")).Where(x => x is not null)))));

    static XElement? Cell(XlsxCell cell, string reference)
    {
        var text = cell.Text ?? "";
        // Only an unstyled cell with no number and no text is left out, so a styled empty cell is
        // still written and its fill shows.
        if (cell.Number is null && text.Length == 0 && cell.Style == XlsxStyle.Normal) return null;
        var c = new XElement(M + "c", new XAttribute("r", reference), new XAttribute("s", (int)cell.Style));
        // A number takes precedence over text when both are set. Text is written inline with
        // xml:space preserve, so leading and trailing spaces are kept.
        if (cell.Number is { } number) c.Add(new XElement(M + "v", number.ToString(CultureInfo.InvariantCulture)));
        else if (text.Length > 0)
            c.Add(new XAttribute("t", "inlineStr"), new XElement(M + "is", new XElement(M + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)));
        return c;
    }

    /// <summary>0 → A, 25 → Z, 26 → AA.</summary>
    static string Column(int index) => index < 26 ? ((char)('A' + index)).ToString() : Column(index / 26 - 1) + (char)('A' + index % 26);
}
