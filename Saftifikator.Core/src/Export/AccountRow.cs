namespace Saftifikator.Core.Export;

/// <summary>
/// One row of the account map as the accounts tab shows it; an empty Attention needs no action.
/// </summary>
public sealed record AccountRow(string Number, string Description, string Nra, string NraName, string Source, string Attention);
