using System;
using Zalvavia.Licensing;

namespace Saftifikator.Core.Licensing;

/// <summary>The per-product levels of the licence.</summary>
public enum LicenseLevel
{
    /// <summary>Valid, and more than NoticeDays away — plain status.</summary>
    Ok,

    /// <summary>30–8 days away — a notice: the plan runs out soon.</summary>
    Notice,

    /// <summary>7–0 days away — a warning: generation stops after the grace period.</summary>
    Warning,

    /// <summary>After the end date, still inside the grace period.</summary>
    Expired,

    /// <summary>Past the end date and past the grace period — generation stopped.</summary>
    Blocked
}

/// <summary>
/// The licence ladder: a notice and a warning before the end date, a grace period in
/// which every check keeps working, and after it only file generation is stopped.
/// </summary>
public static class LicenseLadder
{
    /// <summary>Trial period in days.</summary>
    public const int TrialDays = 30;

    /// <summary>Trial grace days.</summary>
    public const int TrialGraceDays = 14;

    /// <summary>More than this many days out: OK (the neutral status line).</summary>
    public const int NoticeDays = 30;

    /// <summary>More than this many days out: NOTICE; at most this many: WARNING.</summary>
    public const int WarningDays = 7;

    /// <summary>Default grace length, in days, when the license carries none.</summary>
    public const int DefaultGraceDays = 30;

    private const string SupportContact = "Съдействие: тел. 0800 000 000, office@seller.example.";

    /// <summary>
    /// Computes the ladder from a signed license and its verification result, or from the
    /// device's demo registration when there is no usable license.
    /// </summary>
    /// <param name="payload">The verified signed license payload, or null when there isn't one.</param>
    /// <param name="verifyError">Why verification failed, for the demo result's text; null when it didn't.</param>
    /// <param name="machineMatches">Fingerprint matches — below 2 the license belongs to another machine.</param>
    /// <param name="demoRegisteredUtc">When the device registered for the trial; null when it never did.</param>
    /// <param name="nowUtc">Now.</param>
    public static LicenseStatus Evaluate(LicensePayload? payload, string? verifyError, int machineMatches,
        DateTimeOffset? demoRegisteredUtc, DateTimeOffset nowUtc)
    {
        // The day boundary follows the machine's local clock, not UTC, so "today" and the
        // registration day match the user's calendar.
        var nowLocal = nowUtc.ToLocalTime();
        var today = DateOnly.FromDateTime(nowLocal.DateTime);

        // Any one of these sends the user to the trial branch: no payload, a failed signature
        // check, or fewer than two fingerprint matches.
        if (payload is null || verifyError is not null || machineMatches < 2)
        {
            var activationError = payload is null ? "Програмата не е активирана."
                : verifyError is not null ? "Лицензът не е валиден: " + verifyError
                : "Лицензът е издаден за друг компютър — активирайте наново с номера на лиценза.";
            // With no registration the level is Blocked right away. Only file writing stops;
            // CanGenerate is false while checks keep running.
            if (demoRegisteredUtc is null)
            {
                // No demo registration — the trial has not started yet.
                return new LicenseStatus
                {
                    Level = LicenseLevel.Blocked,
                    IsActivated = false,
                    NeedsRegistration = true,
                    LicenseNo = payload?.LicenseNo,
                    End = today,
                    StopDate = today,
                    DaysLeft = 0,
                    Headline = $"{activationError} Пробният срок започва след регистрация в лицензния сървър — нужен е интернет.",
                    Detail = "Натиснете „Провери сега“ в раздел „За програмата“. Проверките и сверките работят и без регистрация; записът на SAF-T файл — след нея. " + SupportContact
                };
            }
            var regLocal = demoRegisteredUtc.Value.ToLocalTime();
            // The trial end is the registration's local date plus 30 days. Example: registered
            // 01.03 gives end 31.03 and stop 14.04 with 14 grace days.
            var demoEnd = DateOnly.FromDateTime(regLocal.DateTime).AddDays(TrialDays);
            return Build(today, demoEnd, TrialGraceDays, isActivated: false, activationError,
                payload?.LicenseNo, null, null, null, false);
        }

        // The null-forgiving operator is safe only because the branch above returns whenever
        // payload is null.
        var licPayload = payload!; // non-null: the error branch above returned
        // A licence without valid_until ends today, so it starts at Warning with DaysLeft 0.
        var end = licPayload.ValidUntilDate?.Date is { } validUntil
            ? DateOnly.FromDateTime(validUntil) : today;
        var paid = licPayload.PaidUntilDate?.Date is { } paidUntilUtc
            ? DateOnly.FromDateTime(paidUntilUtc) : (DateOnly?)null;
        // The grace length is the per-product grace_stop_days the signed license carries.
        var graceDays = licPayload.GraceStopDays > 0 ? licPayload.GraceStopDays : DefaultGraceDays;
        // The paid date runs past the signed end, so the licence must be refreshed online before
        // end to carry the later date.
        var needsInternet = paid is not null && paid > end;
        return Build(today, end, graceDays, isActivated: true, headlineBase: null,
            licPayload.LicenseNo, licPayload.ClientName, licPayload.ClientEik, paid, needsInternet);
    }

    private static LicenseStatus Build(DateOnly today, DateOnly end, int grace, bool isActivated,
        string? headlineBase, string? licenseNo, string? clientName, string? clientEik,
        DateOnly? paidUntil, bool needsInternet)
    {
        // Whole calendar days, so a time of day never shifts the level. Example: end 10.03, today
        // 03.03 gives 7 (Warning); today 12.03 gives −2.
        var days = end.DayNumber - today.DayNumber;
        var stopDate = end.AddDays(grace);
        // First matching arm wins. With NoticeDays 30 and WarningDays 7: 31+ is Ok, 8–30 is
        // Notice, 0–7 is Warning, and a negative value is Expired until today reaches stopDate,
        // which is already Blocked.
        var level = days > NoticeDays ? LicenseLevel.Ok
            : days > WarningDays ? LicenseLevel.Notice
            : days >= 0 ? LicenseLevel.Warning
            : today < stopDate ? LicenseLevel.Expired
            : LicenseLevel.Blocked;

        var subject = isActivated ? "Лицензът" : "Пробният срок";
        var renewMessage = isActivated ? "Подновете лиценза" : "Активирайте програмата с номера на лиценза";
        var contact = SupportContact;
        string headline;
        string? detail = null;
        switch (level)
        {
            case LicenseLevel.Ok:
                // An activated Ok line shows the paid-until date when there is one. The ladder
                // itself is still measured against end.
                headline = isActivated
                    ? $"Лицензът е валиден до {D(paidUntil ?? end)}."
                    : $"{headlineBase} Пробният срок е до {D(end)}.";
                break;
            case LicenseLevel.Notice:
            case LicenseLevel.Warning:
                // needsInternet replaces the expiry wording. Day 0 reads "today" instead of "in 0
                // days".
                headline = needsInternet ? $"Лицензът не е подновяван скоро — нужна е връзка с интернет до {D(end)}."
                    : days == 0 ? $"{subject} изтича днес."
                    : $"{subject} изтича на {D(end)} — след {Days(days)}.";
                // On the trial branch the activation reason is put in front, and the same happens
                // in each later level.
                if (!isActivated) headline = $"{headlineBase} {headline}";
                detail = $"След {D(end)} програмата работи още {Days(grace)}, после записът на нов SAF-T файл спира до подновяване. {renewMessage}. {contact}";
                break;
            case LicenseLevel.Expired:
                headline = $"{subject} изтече на {D(end)}. Записът на нов SAF-T файл спира на {D(stopDate)}.";
                if (!isActivated) headline = $"{headlineBase} {headline}";
                detail = $"{renewMessage} сега, за да не изпуснете срока за подаване. {contact}";
                break;
            // Only Blocked reaches this arm, because the enum has no other values.
            default:
                headline = $"{subject} изтече на {D(end)}; от {D(stopDate)} записът на нов SAF-T файл е спрян.";
                if (!isActivated) headline = $"{headlineBase} {headline}";
                detail = $"Проверките, контролите срещу Делта Про и проверката на готов файл работят. {renewMessage}. {contact}";
                break;
        }

        return new LicenseStatus
        {
            Level = level,
            IsActivated = isActivated,
            Headline = headline,
            Detail = detail,
            LicenseNo = licenseNo,
            ClientName = clientName,
            ClientEik = clientEik,
            End = end,
            StopDate = stopDate,
            PaidUntil = paidUntil,
            DaysLeft = days,
            NeedsInternet = needsInternet
        };
    }

    /// <summary>Date in Bulgarian order, for warning text.</summary>
    public static string D(DateOnly d) => d.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only exactly 1 takes the singular. Zero and negative counts use the plural.
    /// </summary>
    private static string Days(int n) => n.ToString() + (n == 1 ? " ден" : " дни");
}
