/*
 * Records that carry partners, per-account partner turnovers with derived balances, and accounting
 * entries whose lines are gathered in a list after construction.
 */
namespace Saftifikator.Core.Delta;

public sealed record DeltaPartner(
    int CompanyID,
    string? Name,
    string? NameLatin,
    string? Bulstat,
    string? VatNumber,
    bool IsVat,
    string? City,
    string? PostalCode,
    string? Street,
    string? CountryCode);

public sealed record PartnerTurnover(
    int CompanyID,
    int AccountID,
    decimal InitialDebit,
    decimal InitialCredit,
    decimal DebitTurnover,
    decimal CreditTurnover)
{
    /// <summary>
    /// Net opening balance, with a debit balance positive: an initial debit of 100 and an initial
    /// credit of 30 give 70.
    /// </summary>
    public decimal Opening => InitialDebit - InitialCredit;
    /// <summary>
    /// Continuing that example, a debit turnover of 50 and a credit turnover of 20 give 100.
    /// </summary>
    public decimal Closing => Opening + DebitTurnover - CreditTurnover;
}

public sealed record DeltaAccounting(
    int AccountingID,
    string? Number,
    DateTime AccountingDate,
    DateTime EntryDate,
    int TransactionTypeID,
    string? Term,
    string? Reference,
    string? UserName,
    bool IsInitialBalance,
    string? DocNumber,
    DateTime? DocDate,
    string? DocTypeCode,
    string? DocTypeShort)
{
    /// <summary>
    /// Starts empty and is filled by callers; a with-expression copy shares this same list
    /// instance.
    /// </summary>
    public List<DeltaLine> Lines { get; } = [];
}
