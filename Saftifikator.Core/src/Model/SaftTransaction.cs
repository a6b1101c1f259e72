/*
 * Describes a journal transaction with its ledger lines, and the amount and tax records each line
 * carries. All values are init-only except the Lines list, which is filled after construction.
 */
namespace Saftifikator.Core.Model;

public sealed class SaftTransaction
{
    public required string Id { get; init; }
    public required DateTime TransactionDate { get; init; }
    public string? SourceId { get; init; }
    public required string Description { get; init; }
    public required DateTime SystemEntryDate { get; init; }
    public required DateTime GlPostingDate { get; init; }
    public required string CustomerId { get; init; }
    public required string SupplierId { get; init; }
    /// <summary>
    /// Lines carry their own CustomerId and SupplierId, and nothing here requires them to match the
    /// transaction's.
    /// </summary>
    public List<SaftLine> Lines { get; } = [];
}

/// <summary>An amount with currency.</summary>
public sealed record SaftAmount(
    decimal Amount,
    string CurrencyCode = "EUR",
    decimal? CurrencyAmount = null,
    decimal? ExchangeRate = null
);

/// <summary>
/// Percentage and TaxBase are nullable, so a tax can be recorded by its amount alone.
/// </summary>
public sealed record SaftTax(
    string TaxType,
    string TaxCode,
    decimal? Percentage,
    decimal? TaxBase,
    SaftAmount TaxAmount
);

public sealed class SaftLine
{
    public required string RecordId { get; init; }
    public required string NraAccount { get; init; }
    public required string DeltaAccount { get; init; }
    public string? SourceDocumentId { get; init; }
    public required string CustomerId { get; init; }
    public required string SupplierId { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// The debit or credit side is carried by this flag, and SaftInvoice.NetTotal applies the sign
    /// from it.
    /// </summary>
    public required bool IsDebit { get; init; }
    public required SaftAmount Amount { get; init; }
    public required SaftTax Tax { get; init; }
}
