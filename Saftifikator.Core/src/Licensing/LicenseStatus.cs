using System;

namespace Saftifikator.Core.Licensing;

/// <summary>
/// The licence ladder's state of one moment — what the UI shows and what gates file
/// generation. Built by <see cref="LicenseLadder.Evaluate"/> from a verified signed
/// licence payload (the activated branch) or from the device's demo registration (the
/// trial branch).
/// </summary>
public sealed class LicenseStatus
{
    /// <summary>The ladder level.</summary>
    public required LicenseLevel Level { get; init; }

    /// <summary>
    /// True when a signed licence is on this machine, false when the trial branch is
    /// active.
    /// </summary>
    public required bool IsActivated { get; init; }

    /// <summary>
    /// The opening line of the warning — the one sentence the user must not
    /// miss. Concrete dates and days, never a date range.
    /// </summary>
    public required string Headline { get; init; }

    /// <summary>The rest of the warning: what stops, what keeps working, what to do.</summary>
    public string? Detail { get; init; }

    /// <summary>The license number, for the UI.</summary>
    public string? LicenseNo { get; init; }

    /// <summary>The client the license was issued to, for the UI; null on the trial branch.</summary>
    public string? ClientName { get; init; }

    /// <summary>The client's EIK, for the UI; null on the trial branch.</summary>
    public string? ClientEik { get; init; }

    /// <summary>
    /// The last day of the period — the license's valid_until, or for the
    /// trial branch the registration date plus the trial days.
    /// </summary>
    public required DateOnly End { get; init; }

    /// <summary>The day file generation stops — End + grace days.</summary>
    public required DateOnly StopDate { get; init; }

    /// <summary>The paid-until date the license carries; null when it has none.</summary>
    public DateOnly? PaidUntil { get; init; }

    /// <summary>
    /// Whole days from today to End — negative once End has passed: −1 is one day past the
    /// date, −3 is three. Drives the ladder and the warning text.
    /// </summary>
    public required int DaysLeft { get; init; }

    /// <summary>
    /// True when the paid period extends past End — the licence must be renewed over the
    /// internet before End.
    /// </summary>
    public bool NeedsInternet { get; init; }

    /// <summary>
    /// True when there is no demo registration yet — the trial clock starts once the
    /// device registers with the licence server.
    /// </summary>
    public bool NeedsRegistration { get; init; }

    /// <summary>True while generation still runs (OK/NOTICE/WARNING/EXPIRED).</summary>
    public bool CanGenerate => Level != LicenseLevel.Blocked;

    /// <summary>True when a warning line must be shown at all (WARNING, EXPIRED or BLOCKED).</summary>
    public bool ShowWarning => Level >= LicenseLevel.Warning;
}
