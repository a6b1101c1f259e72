/*
 * Immutable posting line carrying account, sign, two amounts, VAT term and optional company and
 * foreign-currency data.
 */
namespace Saftifikator.Core.Delta;

public sealed record DeltaLine(
    int DetailID,
    int AccountID,
    string AccountNumber,
    string CategoryCode,
    int? RefAccountID,
    int Sign,
    decimal Amount,
    decimal RefAmount,
    int VatTermID,
    int? CompanyID,
    string CurrencyCode,
    decimal? CurrencyAmount,
    decimal? ExchangeRate)
{
    public bool IsDebit => Sign > 0;

    /// <summary>
    /// A Sign of 1 yields Amount, while a Sign of 0 or -1 yields RefAmount.
    /// </summary>
    public decimal Value => IsDebit ? Amount : RefAmount;
}
