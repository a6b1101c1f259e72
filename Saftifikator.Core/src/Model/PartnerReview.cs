/*
 * Immutable record pairing a company's partner details with a reason and NeedsId/NeedsCity flags.
 */
namespace Saftifikator.Core.Model;

public sealed record PartnerReview(
    int CompanyID, string Name, string? Bulstat, string? VatNumber,
    string? Id, string Reason, string? City, string? Country,
    bool RelatedParty, bool NeedsId, bool NeedsCity);
