/*
 * Drives cable-driver setup through a scripted helper and a file-backed progress store, then
 * checks the pure rules for helper arguments, environment checks, first-run choices and the close
 * policy. Each setup test gets its own temporary directory, so stored progress and session logs
 * never carry over between tests. A CableSetup rebuilt on the same helper, store and session
 * directory acts as the program restarting: it reads the stage it left in the store and carries on
 * from there.
 */
using Calmenex.Engine;
using Calmenex.Installation;
using Calmenex.Stubs;
using Xunit;

namespace Calmenex.Tests;

public class InstallationTests
{
    /// <summary>
    /// Assigning this to helper.Boot makes the helper report a different boot than the one recorded
    /// when the reboot was requested.
    /// </summary>
    const string Restarted = "2026-01-01T09:30:00.0000000+00:00";
    static readonly Func<Task> NoRecheck = () => Task.CompletedTask;

    /// <summary>
    /// The exit codes are handed out in call order, so Cable(3010, 0) answers the first helper run
    /// with 3010 and the second with 0.
    /// </summary>
    static (CableSetup Setup, CableHelperStandIn Helper, CableProgressStore Store, string Session) Cable(params int[] exits)
    {
        var dir = Directory.CreateTempSubdirectory("calmenex-cable-").FullName;
        var helper = new CableHelperStandIn(dir, exits);
        var store = new CableProgressStore(Path.Combine(dir, "state"));
        var session = Path.Combine(dir, "session");
        return (new CableSetup(helper, store, session), helper, store, session);
    }

    [Fact]
    public async Task InstallCompletesThroughTheHelperAndReadsTheNames()
    {
        var (setup, helper, store, session) = Cable(0);
        var rechecks = 0;
        // The recheck callback runs once after the install finishes, which is how a caller
        // refreshes its view of the devices.
        await setup.RunAsync(CableOperation.Install, () => { rechecks++; return Task.CompletedTask; });

        Assert.Equal(CableStage.Completed, setup.View.Stage);
        Assert.Equal(0, setup.View.ExitCode);
        Assert.Equal(1, rechecks);
        // A completed run removes its stored progress, so the next start does not try to resume
        // it.
        Assert.Null(store.Load());
        Assert.True(setup.View.CanRemove);
        Assert.Equal(["--driver-install"], helper.CommandLines);
        // Each helper outcome is written as a helper.result line to a JSON-lines log in the
        // session directory.
        Assert.Contains("helper.result", File.ReadAllText(Path.Combine(session, "cable-setup-0.jsonl")));
    }

    [Fact]
    public async Task RebootResumesTheSameInstallOnlyAfterTheBootChanged()
    {
        var (setup, helper, store, session) = Cable(3010, 0);
        await setup.RunAsync(CableOperation.Install, NoRecheck);
        Assert.Equal(CableStage.RebootRequired, setup.View.Stage);
        Assert.Equal(CableStage.RebootRequired, store.Load()!.Stage);

        // The new instance shows RebootRequired before any call, because it reads that stage from
        // the store.
        var reopened = new CableSetup(helper, store, session);
        Assert.Equal(CableStage.RebootRequired, reopened.View.Stage);
        await reopened.ResumeAsync(NoRecheck);
        // While the boot marker is unchanged, ResumeAsync does not run the helper again and the
        // stage stays RebootRequired.
        Assert.Single(helper.CommandLines);
        Assert.Equal(CableStage.RebootRequired, reopened.View.Stage);

        helper.Boot = Restarted;
        await reopened.ResumeAsync(NoRecheck);
        Assert.Equal(CableStage.Completed, reopened.View.Stage);
        // The resumed run counts as the second attempt at the same install, and its success clears
        // the store.
        Assert.Equal(2, reopened.View.Attempts);
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task SecondRebootRequestAfterRestartFailsWithinTwoAttempts()
    {
        // A second 3010 after the restart ends in Failed and keeps that exit code; two attempts
        // reach the retry limit.
        var (setup, helper, store, session) = Cable(3010, 3010);
        await setup.RunAsync(CableOperation.Install, NoRecheck);
        var reopened = new CableSetup(helper, store, session);
        helper.Boot = Restarted;
        await reopened.ResumeAsync(NoRecheck);

        Assert.Equal(CableStage.Failed, reopened.View.Stage);
        Assert.Equal(3010, reopened.View.ExitCode);
        Assert.True(reopened.RetryLimitReached);
    }

    [Fact]
    public async Task DeclinedElevationCancelsWithoutAHelperExitCode()
    {
        // Exit 1223 ends in Cancelled with a reason code and no ExitCode, and unlike a completed
        // run this stage stays in the store.
        var (setup, _, store, _) = Cable(1223);
        await setup.RunAsync(CableOperation.Install, NoRecheck);

        Assert.Equal(CableStage.Cancelled, setup.View.Stage);
        Assert.Null(setup.View.ExitCode);
        Assert.Equal("C15_UAC_CANCELLED", setup.View.Reason);
        Assert.Equal(CableStage.Cancelled, store.Load()!.Stage);
    }

    [Fact]
    public async Task HelperArgumentNamesEachOperationAndUninstallRetains()
    {
        Assert.Equal("--driver-install", CableHelper.Argument(CableOperation.Install));
        Assert.Equal("--restore-device-names", CableHelper.Argument(CableOperation.RestoreNames));
        Assert.Equal("--driver-retain", CableHelper.Argument(CableOperation.Retain));
        Assert.Equal("--driver-remove", CableHelper.Argument(CableOperation.Remove));
        // DriverStart refuses the Remove operation when its boolean argument is true.
        Assert.Throws<ArgumentException>(() => CableHelper.DriverStart("helper.exe", CableOperation.Remove, true));

        var dir = Directory.CreateTempSubdirectory("calmenex-cable-").FullName;
        var helper = new CableHelperStandIn(dir, 0);
        // The default uninstall runs the helper once, with the retain argument and not the remove
        // one.
        var result = await CableLifecycle.DefaultUninstallAsync(helper, new CableProgressStore(dir));
        Assert.Equal(0, result.Code);
        Assert.Equal(["--driver-retain"], helper.CommandLines);
    }

    /// <summary>
    /// Builds an endpoint that passes the format check by default: 48000 Hz, 2 channels, 32-bit
    /// IeeeFloat, loudness reported as false.
    /// </summary>
    static EndpointEnvironment Endpoint(string id, CableIdentity.Kind kind, int rate = 48000, bool? loudness = false)
        => new(id, rate, 2, 32, "IeeeFloat", kind, new(false, "off"), new(loudness, "probe"));

    /// <summary>
    /// Single fails the test when an issue code is missing or appears twice.
    /// </summary>
    static CheckState State(EnvironmentReport report, string code) => report.Issues.Single(x => x.Code == code).State;

    [Fact]
    public void EnvironmentCheckPassesCableAndHeadphonesAndNamesEachProblem()
    {
        var good = EnvironmentCheck.Evaluate(Endpoint("cable", CableIdentity.Kind.VbCable), Endpoint("phones", CableIdentity.Kind.Other));
        Assert.All(good.Issues, x => Assert.Equal(CheckState.Pass, x.State));
        Assert.True(good.ReadOnly);

        // A conflicting cable identity and a 44100 Hz rate each raise a problem on the virtual
        // side; a HiFiCable chosen as headphones is an identity problem, and an unknown loudness
        // value gives Unknown rather than Problem.
        var bad = EnvironmentCheck.Evaluate(Endpoint("cable", CableIdentity.Kind.Conflict, 44100),
            Endpoint("phones", CableIdentity.Kind.HiFiCable, loudness: null));
        Assert.Equal(CheckState.Problem, State(bad, "virtual_identity"));
        Assert.Equal(CheckState.Problem, State(bad, "virtual_format"));
        Assert.Equal(CheckState.Problem, State(bad, "headphones_identity"));
        Assert.Equal(CheckState.Unknown, State(bad, "headphones_loudness_equalizer"));

        var none = EnvironmentCheck.Evaluate(null, null);
        Assert.Equal(CheckState.Problem, State(none, "virtual_missing"));
        Assert.Equal(CheckState.Problem, State(none, "headphones_missing"));
    }

    [Fact]
    public void FirstRunAsksForTheCableOnlyWhenNoneIsDetected()
    {
        // A HiFiCable counts as an existing cable, so the driver step needs no consent.
        var detected = new FirstRunFlow(EnvironmentCheck.Evaluate(Endpoint("cable", CableIdentity.Kind.HiFiCable), Endpoint("phones", CableIdentity.Kind.Other)), true);
        Assert.Equal(DriverStep.ExistingDetected, detected.Status.Driver);
        Assert.True(detected.Status.EnvironmentReady);

        var missing = new FirstRunFlow(EnvironmentCheck.Evaluate(null, Endpoint("phones", CableIdentity.Kind.Other)), true);
        Assert.Equal(DriverStep.NeedsConsent, missing.Status.Driver);
        // Agreeing moves the driver step to InstallRehearsed, while cancelling leaves the
        // environment not ready.
        Assert.Equal(DriverStep.InstallRehearsed, missing.ChooseDriver(DriverChoice.Agree).Driver);
        Assert.False(missing.ChooseDriver(DriverChoice.Cancel).EnvironmentReady);
    }

    [Fact]
    public void ClosePolicyAsksFirstThenKeepsTheRememberedChoice()
    {
        var close = new ClientClosePolicy();
        // With nothing remembered, only the last flag is set; a Tray choice with remember sets the
        // middle two, and later calls with no choice return the tray result without that last
        // flag. An explicit Exit choice does not replace the remembered Tray.
        Assert.Equal(new CloseDecision(false, false, false, true), close.Decide());
        Assert.Equal(new CloseDecision(false, true, true, false), close.Decide(CloseChoice.Tray, remember: true));
        Assert.Equal(new CloseDecision(false, true, false, false), close.Decide());
        Assert.Equal(new CloseDecision(true, false, false, false), close.Decide(CloseChoice.Exit));
        Assert.Equal(CloseChoice.Tray, close.Remembered);
    }
}
