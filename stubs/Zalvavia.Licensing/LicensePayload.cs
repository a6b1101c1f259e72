// STAND-IN for the maker's licensing library (Zalvavia.Licensing), which is not to be had: only what
// Saftifikator calls. It holds no public key, so it can verify no signed licence and accepts none.
namespace Zalvavia.Licensing;

/// <summary>What a signed licence carries.</summary>
public sealed class LicensePayload
{
    public string? LicenseNo { get; init; }
    public string? ClientName { get; init; }
    public string? ClientEik { get; init; }
    public DateTime? ValidUntilDate { get; init; }
    public DateTime? PaidUntilDate { get; init; }
    public int GraceStopDays { get; init; }
    /// <summary>The parts of the machine fingerprint the licence was issued for.</summary>
    public List<string> Machine { get; init; } = [];
}

/// <summary>The licence number as the user reads and types it: SFT1-XXXX-XXXX.</summary>
public static class LicenseNumber
{
    public static string Format(string number)
    {
        var plain = new string(number.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return plain.Length == 12 ? $"{plain[..4]}-{plain.Substring(4, 4)}-{plain[8..]}" : number.Trim().ToUpperInvariant();
    }
}

/// <summary>Verification of a signed licence.</summary>
public static class SignedLicense
{
    /// <returns>The payload of a licence whose signature holds; here always null, with the reason in <paramref name="error"/>.</returns>
    public static LicensePayload? Verify(string signedLicense, out string? error)
    {
        error = "подписът не може да се провери — в тази сборка няма публичния ключ на издателя.";
        return null;
    }
}
