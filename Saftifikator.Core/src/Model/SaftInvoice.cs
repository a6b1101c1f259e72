/*
 * Holds one sales or purchase invoice as init-only fields plus a line list filled after
 * construction, from which net and VAT totals are recomputed on every access.
 */
namespace Saftifikator.Core.Model;

public sealed class SaftInvoice
{
    public required string InvoiceNo { get; init; }
    /// <summary>True for SalesInvoices, false for PurchaseInvoices.</summary>
    public required bool IsSale { get; init; }
    public required string PartnerId { get; init; }
    public required string PartnerName { get; init; }
    public required SaftAddress PartnerAddress { get; init; }
    public required string NraAccount { get; init; }

    public required DateTime InvoiceDate { get; init; }
    public required string InvoiceType { get; init; }
    public DateTime? GlPostingDate { get; init; }
    public required string TransactionId { get; init; }
    public decimal DiaryBase { get; init; }
    public decimal DiaryVat { get; init; }

    public List<SaftInvoiceLine> Lines { get; } = [];

    /// <summary>
    /// Debit lines add and credit lines subtract, so a 100 debit line and a 30 credit line give 70.
    /// </summary>
    public decimal NetTotal =>
        Lines.Sum(l => l.IsDebit ? l.Amount : -l.Amount);

    /// <summary>
    /// Unlike NetTotal, tax amounts are summed without regard to debit or credit side.
    /// </summary>
    public decimal VatTotal => Lines.Sum(l => l.Tax.TaxAmount.Amount);
}
