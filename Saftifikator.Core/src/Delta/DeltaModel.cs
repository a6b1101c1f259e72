namespace Saftifikator.Core.Delta;

/// <summary>Account from dbo.Accounts (DELTA).</summary>
public sealed record DeltaAccount(int AccountID, string Number, string Description, string? CategoryCode, int Level, bool IsLeaf);

/// <summary>Per-account turnover for a period (initial balance + debit/credit turnovers).</summary>
public sealed record AccountTurnover(int AccountID, decimal InitialDebit, decimal InitialCredit, decimal DebitTurnover, decimal CreditTurnover)
{
    /// <summary>Opening balance (signed: initial debit minus initial credit). Not rounded.</summary>
    public decimal Opening => InitialDebit - InitialCredit;
    /// <summary>Closing balance (signed: opening plus debit turnover minus credit turnover). Not rounded.</summary>
    public decimal Closing => Opening + DebitTurnover - CreditTurnover;
}
