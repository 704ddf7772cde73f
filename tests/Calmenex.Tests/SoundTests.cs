/*
 * Exercises the path from a user's sound selection (master switch, footstep level, protection
 * level) to engine controls, display state and saved preferences. SoundControlMapping, built from
 * a caps value, translates selections. SoundState.Project combines account, host and connection
 * inputs into a display mode. SoundPreferencesStore keeps the selection as JSON in a folder.
 * BetaPresentationBinding ties mapping, route configuration and store together, so a valid
 * selection is both sent and saved, while a rejected one is neither.
 */
using Calmenex.Engine;
using Calmenex.Presentation;
using Calmenex.Stubs;
using Xunit;

namespace Calmenex.Tests;

public class SoundTests
{
    /// <summary>
    /// Each call creates a fresh, uniquely named temp directory, so tests never read a preferences
    /// file another test wrote.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("calmenex-sound-").FullName;

    [Fact]
    public void MappingTurnsEachSelectionIntoEngineControls()
    {
        var full = SoundControlMapping.FromCaps(31);
        BoostStep[] boosts = [BoostStep.Off, BoostStep.Plus3, BoostStep.Plus6, BoostStep.Plus9, BoostStep.Plus12];
        ProtectionStep[] protections = [ProtectionStep.Off, ProtectionStep.Light, ProtectionStep.Medium, ProtectionStep.MediumStrong, ProtectionStep.Strong];
        // With caps 31, each level from 0 to 4 maps index-for-index onto both arrays; for example,
        // level 2 gives Plus6 and Medium. No protection step is reported unavailable (-1).
        for (var level = 0; level < 5; level++)
        {
            Assert.True(full.TryMap(new(true, level, level), out var controls));
            Assert.Equal(new ProductionControls(true, true, boosts[level], protections[level]), controls);
        }
        Assert.Equal(-1, full.UnavailableProtectionStep);

        // Master off still maps successfully, but the resulting controls clear Master and the 8
        // bit of DesiredFlags.
        Assert.True(full.TryMap(new(false, 4, 4), out var off));
        Assert.False(off.Master);
        Assert.Equal(0u, off.DesiredFlags & 8u);

        // Caps 15 marks protection step 3 unavailable, and selecting it makes TryMap return false
        // instead of throwing, while step 4 still maps to Strong. Level 5 lies outside 0–4 and
        // throws, and caps 7 is refused when the mapping is built.
        var basic = SoundControlMapping.FromCaps(15);
        Assert.Equal(3, basic.UnavailableProtectionStep);
        Assert.False(basic.TryMap(new(true, 2, 3), out _));
        Assert.True(basic.TryMap(new(true, 2, 4), out var strong));
        Assert.Equal(ProtectionStep.Strong, strong.Protection);
        Assert.Throws<ArgumentOutOfRangeException>(() => basic.TryMap(new(true, 5, 0), out _));
        Assert.Throws<ArgumentException>(() => SoundControlMapping.FromCaps(7));
    }

    [Fact]
    public void ProjectShowsEnhancedOnlyWhenAccountGameAndEngineAgree()
    {
        var mapping = SoundControlMapping.FromCaps(31);
        var desired = new SoundSelection(true, 2, 3);
        var host = new HostProjection(HostState.Active, 15u, true, null, null, EffectiveFlags: 15u);
        // The helper pins the second argument to true and the headphone id to "hp", so each case
        // below changes a single input from a fully enhanced baseline.
        SoundDisplay Project(bool loggedIn = true, AccountBannerKind banner = AccountBannerKind.None, HostProjection? state = null,
            bool connected = true, SoundSelection? selection = null) =>
            SoundState.Project(loggedIn, true, banner, state ?? host, connected, selection ?? desired, "hp", mapping);

        var applied = Project();
        Assert.Equal(SoundMode.Enhanced, applied.Mode);
        Assert.Equal((-1, false, "hp"), (applied.UnavailableProtectionStep, applied.AccountBlocked, applied.HeadphoneId));
        Assert.Equal(SoundMode.Enhanced, Project(banner: AccountBannerKind.TrialEnding).Mode);

        // The trial-ending banner kept Enhanced, but being signed out or expired falls back to
        // Original and sets AccountBlocked.
        var signedOut = Project(loggedIn: false);
        Assert.Equal((SoundMode.Original, true), (signedOut.Mode, signedOut.AccountBlocked));
        var expired = Project(banner: AccountBannerKind.Expired);
        Assert.Equal((SoundMode.Original, true), (expired.Mode, expired.AccountBlocked));

        // A disconnected route yields Waiting rather than Original, with neither Enhanced nor
        // Connected set.
        var waiting = Project(connected: false);
        Assert.Equal((SoundMode.Waiting, false, false), (waiting.Mode, waiting.Enhanced, waiting.Connected));

        // Each of these alone drops the mode to Original: effective flags of 11 while 15 is
        // requested, an expired host authorization, or the master switch off.
        Assert.Equal(SoundMode.Original, Project(state: host with { EffectiveFlags = 11u }).Mode);
        Assert.Equal(SoundMode.Original, Project(state: host with { Authorization = HostState.Expired }).Mode);
        Assert.Equal(SoundMode.Original, Project(selection: desired with { Master = false }).Mode);
    }

    [Fact]
    public void PreferencesStoreSavesAndReloadsTheSelectionAndHeadphone()
    {
        var folder = Folder();
        var saved = new SoundPreferences(new(true, 4, 1), "{0.0.0.00000000}.{headphones}");
        // Loading through a new store instance on the same folder returns a record equal to the
        // one saved, headphone id included.
        new SoundPreferencesStore(folder).Save(saved);
        Assert.Equal(saved, new SoundPreferencesStore(folder).Load());

        // Save validates first, so level 5 throws. A hand-written file in the store's file name
        // with protection level 9 makes Load return null rather than throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => new SoundPreferencesStore(folder).Save(saved with { Selection = new(true, 5, 0) }));
        File.WriteAllText(Path.Combine(folder, "sound-preferences.json"),
            """{"Selection":{"Master":true,"FootstepLevel":2,"ProtectionLevel":9},"HeadphoneId":"x"}""");
        Assert.Null(new SoundPreferencesStore(folder).Load());
    }

    [Fact]
    public async Task SelectionReachesTheEngineRouteMappedAndIsSaved()
    {
        var folder = Folder();
        await using var route = new RouteStandIn();
        route.SetHostFactory(() => new HostAudioStandIn());
        route.Start("{cable}", "{headphones}");
        ControlReceipt? last = null;
        BetaPresentationBinding Binding(uint caps) => new(null!, c => last = route.Configure(c), () => route.State, () => default,
            _ => Task.CompletedTask, () => Task.CompletedTask, new SoundPreferencesStore(folder), SoundControlMapping.FromCaps(caps),
            diagnostics: new StateReadDiagnostics(folder));

        // With caps 31, (true, 4, 3) reaches the route as Plus12 and MediumStrong, the route
        // reports requested flags 15, and the selection is saved.
        await Binding(31).SelectAsync(new(true, 4, 3));
        Assert.Equal(new ProductionControls(true, true, BoostStep.Plus12, ProtectionStep.MediumStrong), last?.Requested);
        Assert.Equal(15u, route.State?.RequestedFlags);
        Assert.Equal(new SoundSelection(true, 4, 3), new SoundPreferencesStore(folder).Load()?.Selection);

        // Resetting last means a null afterwards shows the rejected selection never reached the
        // route.
        last = null;
        var basic = Binding(15);
        // Under caps 15, step 3 is unavailable, so the binding records
        // PROTECTION_STEP_UNSUPPORTED, skips Configure and keeps the earlier saved selection. A
        // negative level still throws instead.
        await basic.SelectAsync(new(false, 1, 3));
        Assert.Equal(("PROTECTION_STEP_UNSUPPORTED", (ControlReceipt?)null), (basic.PendingControlReason, last));
        Assert.Equal(new SoundSelection(true, 4, 3), new SoundPreferencesStore(folder).Load()?.Selection);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => basic.SelectAsync(new(true, -1, 0)));
    }
}
