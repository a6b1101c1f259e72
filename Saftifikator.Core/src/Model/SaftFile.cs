/*
 * Init-only model of a SAF-T file: a header with company, contact, ownership, period and software
 * details, plus address, account and partner records. Required members must be set in object
 * initializers. Optional members fall back to null, empty lists, "00" or today's date.
 */
namespace Saftifikator.Core.Model;

public sealed class SaftHeader
{
    public required string Eik { get; init; }
    public required string CompanyName { get; init; }
    public required SaftAddress Address { get; init; }
    public string? ContactFirstName { get; init; }
    public string? ContactLastName { get; init; }
    public string? Telephone { get; init; }
    public string? Email { get; init; }
    public string? VatNumber { get; init; }
    public required List<string> Ibans { get; init; }
    /// <summary>
    /// Owner names and EGNs are kept as two separate lists, each empty unless set.
    /// </summary>
    public List<string> BeneficialOwnerNamesCyrillic { get; init; } = [];
    public List<string> BeneficialOwnerEgns { get; init; } = [];
    public required string IsPartOfGroup { get; init; }
    /// <summary>
    /// Each ultimate-owner field holds the literal "00" unless the initializer sets it.
    /// </summary>
    public string UltimateOwnerNameCyrillicBG { get; init; } = "00";
    public string UltimateOwnerUicBG { get; init; } = "00";
    public string UltimateOwnerNameCyrillicForeign { get; init; } = "00";
    public string UltimateOwnerNameLatinForeign { get; init; } = "00";
    public string UltimateOwnerCountry { get; init; } = "00";
    /// <summary>
    /// Evaluated per instance at construction, so it holds the local date at midnight unless
    /// overridden.
    /// </summary>
    public DateTime Created { get; init; } = DateTime.Today;
    public string? Region { get; init; }
    public required int Year { get; init; }
    public required int Month { get; init; }
    public required string SoftwareCompany { get; init; }
    public required string SoftwareId { get; init; }
    public required string SoftwareVersion { get; init; }
}

public sealed record SaftAddress(string Street, string City, string PostalCode, string Country);

/// <summary>
/// Positional record whose balances are required constructor arguments, unlike SaftPartner's, which
/// default to 0.
/// </summary>
public sealed record SaftAccount(string NraAccount, string Description, string DeltaNumber, string AccountType, decimal Opening, decimal Closing);

public sealed class SaftPartner
{
    public required string Id { get; init; }
    public required string RegistrationNumber { get; init; }
    public required string Name { get; init; }
    public required SaftAddress Address { get; init; }
    public string? VatNumber { get; init; }
    /// <summary>
    /// RelatedParty defaults to false and both balances to 0 when omitted from the initializer.
    /// </summary>
    public bool RelatedParty { get; init; }
    public required string NraAccount { get; init; }
    public decimal Opening { get; init; }
    public decimal Closing { get; init; }
}
