using System.IO.Compression;

namespace Saftifikator.Core.Export;

/// <summary>
/// Клетка на .xlsx лист. Стойностите са низове, само сумите са числа със стил.
/// </summary>
public readonly record struct XlsxCell(
    string Text,
    XlsxStyle Style = XlsxStyle.Normal,
    decimal? Number = null)
{
    /// <summary>
    /// A bare string becomes a normal text cell with no number, so rows can be written as plain
    /// string lists.
    /// </summary>
    public static implicit operator XlsxCell(string text) => new(text);

    /// <summary>Числена клетка със стила "сума". Липсва → празна.</summary>
    public static XlsxCell Amount(decimal? value) => value is null
        ? new XlsxCell("")
        : new XlsxCell("", XlsxStyle.Amount, value);
}

/// <summary>
/// Column widths are kept in the order given; the first width belongs to the first column.
/// </summary>
public sealed class XlsxSheet(string name, params double[] columnWidths)
{
    public string Name { get; } = name;
    public double[] ColumnWidths { get; } = columnWidths;
    /// <summary>
    /// Each row is its own array, so rows may differ in length.
    /// </summary>
    public List<XlsxCell[]> Rows { get; } = [];
    /// <summary>Индекс (1-базиран) на заглавния ред.</summary>
    public int HeaderRow { get; set; } = 1;

    /// <summary>
    /// Appends one row after the existing ones; an empty call adds an empty row.
    /// </summary>
    public void Add(params XlsxCell[] cells) => Rows.Add(cells);
}
