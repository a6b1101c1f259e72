namespace Saftifikator.Core.Delta;

/// <summary>
/// Company profile identified from a DELTA business database (dbo.MyCompany).
/// Some fields are null if MyCompany columns vary across DELTA versions.
/// </summary>
public sealed record DeltaCompany(
    string Name,
    string? NameLatin,
    string Bulstat,
    string? VatId,
    string ContactName,
    string? Email,
    string? City,
    string? PostalCode,
    string? Street,
    string? Phone,
    string? CountryCode,
    IReadOnlyList<string> Ibans,
    string? DeltaVersion);
