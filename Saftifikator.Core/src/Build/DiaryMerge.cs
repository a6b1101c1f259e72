using Saftifikator.Core.Delta;

namespace Saftifikator.Core.Build;

/// <summary>
/// Когато Делта Про е разделила един документ в няколко счетоводни статии и първата
/// не съвпада с реда от дневника, опитва обединението на всички статии; ако то съвпада
/// по основа и ДДС, ползва нетираните му редове.
/// </summary>
public static class DiaryMerge
{
    /// <returns>Редовете на първата статия или, ако само обединението съвпада с дневника, нетираните редове на всички.</returns>
    public static IReadOnlyList<DeltaLine> LinesFor(DeltaAccounting lead, IReadOnlyList<DeltaAccounting> siblings,
        DiaryRow row, bool isSale)
    {
        // With no siblings, or when the first entry already matches, its lines are returned
        // unchanged.
        if (siblings.Count == 0 || Matches(lead.Lines, row, isSale)) return lead.Lines;
        var joined = lead.Lines.Concat(siblings.SelectMany(s => s.Lines)).ToList();
        // If even the union does not match, the first entry's lines are kept.
        return Matches(joined, row, isSale) ? Net(joined) : lead.Lines;
    }

    /// <summary>
    /// Страната на основата: при продажба — кредитът, при покупка — дебитът.
    /// </summary>
    public static bool IsBaseSide(DeltaLine l, bool isSale) => isSale ? !l.IsDebit : l.IsDebit;

    // Сметка 453 — разчети за ДДС.
    static bool IsVat(DeltaLine l) => l.AccountNumber.StartsWith("453");

    public static bool Matches(IEnumerable<DeltaLine> lines, DiaryRow row, bool isSale)
    {
        var all = lines.ToList();
        var baseLines = all.Where(l => IsBaseSide(l, isSale)).ToList();
        var baseWithoutVat = baseLines.Where(l => !IsVat(l)).ToList();
        var vat = baseLines.Where(IsVat).Sum(l => l.Value);
        // The tolerance is half a cent. When there are no non-VAT lines on the base side, only the
        // VAT is compared.
        return (baseWithoutVat.Count == 0 || Math.Abs(baseWithoutVat.Sum(l => l.Value) - row.Base) <= 0.005m) &&
               Math.Abs(vat - row.Vat) <= 0.005m;
    }

    /// <summary>
    /// Нетира редовете по сметка, страна, ДДС условие и контрагент и маха нулевите.
    /// </summary>
    public static IReadOnlyList<DeltaLine> Net(IEnumerable<DeltaLine> lines) =>
        lines.GroupBy(l => (l.AccountID, l.Sign, l.VatTermID, l.CompanyID))
            .Select(g => g.First() with { Amount = g.Sum(l => l.Value), RefAmount = g.Sum(l => l.Value) })
            .Where(l => l.Value != 0).ToList();
}
