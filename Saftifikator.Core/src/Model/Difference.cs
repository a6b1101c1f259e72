/*
 * Immutable record of one difference row: our amount and VAT, with optional deltas.
 */
namespace Saftifikator.Core.Model;

public sealed record Difference(
    string Check, string Kind, string Item,
    decimal? OursAmount, decimal? OursVat,
    decimal? DeltaAmount, decimal? DeltaVat,
    string Note);
