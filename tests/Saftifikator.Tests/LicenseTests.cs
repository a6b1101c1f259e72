/*
 * Checks LicenseLadder.Evaluate's levels at the fixed instant Now, and LicenseService against a
 * licence server that refuses every request. It then shows that SaftService refuses to save a
 * month while the program is unregistered. All day counts in the ladder cases are measured back
 * from Now.
 */
using Saftifikator.Core;
using Saftifikator.Core.Licensing;
using Saftifikator.Core.Profile;
using Zalvavia.Licensing;

namespace Saftifikator.Tests;

public class LicenseTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Evaluates a trial registered daysAgo days before Now, with no licence payload.
    /// </summary>
    static LicenseStatus Trial(int daysAgo) => LicenseLadder.Evaluate(null, null, 0, Now.AddDays(-daysAgo), Now);

    [Fact]
    public void Ladder_without_registration_is_blocked_and_asks_for_it()
    {
        var s = LicenseLadder.Evaluate(null, null, 0, null, Now);
        Assert.Equal((LicenseLevel.Blocked, true, false), (s.Level, s.NeedsRegistration, s.CanGenerate));
        Assert.StartsWith("Програмата не е активирана.", s.Headline);
    }

    [Fact]
    public void Ladder_of_a_trial_steps_at_the_boundaries()
    {
        // Traced boundaries: at 22 days the trial is still Notice, and at 23 days it is Warning
        // with 7 days left, so the trial runs through day 30. Days 31 to 43 are Expired but still
        // allow generation. From day 44 the level is Blocked and cannot generate, but it does not
        // ask for registration again.
        Assert.Equal(LicenseLevel.Notice, Trial(22).Level);
        Assert.Equal((LicenseLevel.Warning, 7), (Trial(23).Level, Trial(23).DaysLeft));
        Assert.Equal(LicenseLevel.Warning, Trial(30).Level);
        Assert.Equal((LicenseLevel.Expired, true), (Trial(31).Level, Trial(31).CanGenerate));
        Assert.Equal(LicenseLevel.Expired, Trial(43).Level);
        Assert.Equal((LicenseLevel.Blocked, false, false), (Trial(44).Level, Trial(44).CanGenerate, Trial(44).NeedsRegistration));
    }

    [Fact]
    public void Ladder_of_an_activated_licence_and_of_a_licence_for_another_machine()
    {
        var payload = new LicensePayload { LicenseNo = "SFT1AAAABBBB", ValidUntilDate = new DateTime(2027, 1, 20) };
        // A payload valid for more than a month past Now is Ok and activated, and needs no
        // internet.
        var s = LicenseLadder.Evaluate(payload, null, 2, null, Now);
        Assert.Equal((LicenseLevel.Ok, true, false), (s.Level, s.IsActivated, s.NeedsInternet));
        // Validity ending 7 days after Now gives Warning and asks for internet, even though the
        // payment runs a year longer.
        var soon = LicenseLadder.Evaluate(new LicensePayload { ValidUntilDate = new DateTime(2026, 12, 20), PaidUntilDate = new DateTime(2027, 12, 31) }, null, 3, null, Now);
        Assert.Equal((LicenseLevel.Warning, true), (soon.Level, soon.NeedsInternet));
        // With 1 as the third argument the same payload is not activated. The level then falls
        // back to the 31-day-old trial, which is Expired, and the headline mentions another
        // computer.
        var other = LicenseLadder.Evaluate(payload, null, 1, Now.AddDays(-31), Now);
        Assert.Equal((false, LicenseLevel.Expired), (other.IsActivated, other.Level));
        Assert.Contains("друг компютър", other.Headline);
    }

    /// <summary>Needs the licence server stand-in on 127.0.0.1:8765 (.ci/run starts it).</summary>
    [Fact]
    public async Task The_refusing_server_leaves_the_status_and_the_save_is_refused_before_anything_is_written()
    {
        var license = new LicenseService("http://127.0.0.1:8765/");
        license.Load();
        var before = license.Status.Headline;
        // A refused activation throws, and the status headline must stay as it was before the
        // call.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => license.ActivateAsync("SFT1-AAAA-BBBB"));
        Assert.Contains("отказва", refusal.Message);
        Assert.Equal(before, license.Status.Headline);
        // A renewal requested by the user must still return a result when the server refuses,
        // while a demo registration throws and leaves the program needing registration.
        Assert.NotNull(await license.RenewAsync(byUser: true));
        await Assert.ThrowsAsync<InvalidOperationException>(() => license.RegisterDemoAsync(true));
        Assert.True(license.Status.NeedsRegistration);

        var month = new SaftService(license).BuildMonth(DeltaTests.Demo, new ClientProfile(), 2026, 11, null);
        var output = Path.Combine(Path.GetTempPath(), "saft-" + Guid.NewGuid().ToString("N"));
        // Saving while unregistered is refused: Refused starts with the status headline, Path is
        // null, and the output folder is never created.
        var saved = new SaftService(license).SaveMonthly(month, output);
        Assert.StartsWith(license.Status.Headline, saved.Refused);
        Assert.Null(saved.Path);
        Assert.False(Directory.Exists(output));
    }
}
