namespace Zalvavia.Licensing;

public sealed class LicensePayload
{
    public string? LicenseNo { get; init; }
    public string? ClientName { get; init; }
    public string? ClientEik { get; init; }
    public DateTime? ValidUntilDate { get; init; }
    public DateTime? PaidUntilDate { get; init; }
    public int GraceStopDays { get; init; }
}

public static class LicenseNumber
{
    public static string Format(string number) => throw new NotImplementedException();
}
