namespace Saftifikator.Core.Licensing;

/// <summary>
/// Members run from Ok to Blocked, so numeric values rise with severity.
/// </summary>
public enum LicenseLevel
{
    Ok,
    Notice,
    Warning,
    Expired,
    Blocked,
}
