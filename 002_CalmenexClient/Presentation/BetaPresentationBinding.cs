/*
 * Turns a beta runtime into presentation snapshots and sends user choices back to it: sound steps,
 * headphone route and banner actions. Read polls the runtime view, the host projection and the
 * connection evidence on each call. It pushes the desired controls once per runtime instance, and
 * on any failure it returns a disconnected copy of the last snapshot. Sound and headphone choices
 * persist through the optional preferences store. Headphone changes go through route recovery only
 * when a pause delegate was supplied. Disposal runs once, in order: recovery, audio stop, runtime,
 * then audio release.
 */
using System;
using System.Threading.Tasks;
using Calmenex.Beta;
using Calmenex.Engine;

namespace Calmenex.Presentation;

internal sealed class BetaPresentationBinding : IClientPresentationBinding, IAsyncDisposable, IHeadphoneInventoryBinding
{
    private readonly BetaRuntime initialRuntime;
    private readonly Func<BetaRuntime> currentRuntime;
    private readonly Func<ProductionControls, ControlReceipt?> configure;
    private readonly Func<HostProjection?> project;
    private readonly Func<GameConnectionEvidence> evidence;
    private readonly Func<string?, Task> selectHeadphone;
    private readonly Func<Task> stopAudio;
    private readonly Func<bool> gameAudioIsFlowing;
    private readonly Func<AccountBannerKind> accountIssue;
    private readonly Func<AccountBannerKind, Task>? accountAction;
    private readonly Func<Task>? releaseAudio;
    private readonly HeadphoneRouteRecovery? recovery;
    private readonly Func<string?> defaultHeadphone;
    /// <summary>
    /// The runtime instance that last received controls; Read compares it by reference to notice a
    /// replaced runtime.
    /// </summary>
    private BetaRuntime controlRuntime;
    /// <summary>
    /// Cleared whenever the runtime, the headphone or recovery readiness changes, so the next Read
    /// pushes the desired controls again.
    /// </summary>
    private bool controlsSubmitted;
    /// <summary>
    /// Holds the first disposal task so that repeated DisposeAsync calls share it.
    /// </summary>
    private Task? disposal;
    private readonly ISoundPreferencesStore? preferences;
    private string? headphoneId;
    private readonly SoundControlMapping mapping;
    private readonly StateReadDiagnostics reads;

    public BetaPresentationBinding(
        BetaRuntime runtime,
        Func<ProductionControls, ControlReceipt?> configure,
        Func<HostProjection?> project,
        Func<GameConnectionEvidence> evidence,
        Func<string?, Task> selectHeadphone,
        Func<Task> stopAudio,
        ISoundPreferencesStore? preferences = null,
        SoundControlMapping? mapping = null,
        Func<bool>? gameAudioIsFlowing = null,
        Func<Task>? pauseAudio = null,
        Func<Task>? releaseAudio = null,
        Func<AccountBannerKind>? accountIssue = null,
        Func<AccountBannerKind, Task>? accountAction = null,
        Func<string?>? defaultHeadphone = null,
        Func<BetaRuntime>? currentRuntime = null,
        StateReadDiagnostics? diagnostics = null)
    {
        // Route recovery is built only when pauseAudio is given, and it needs the runtime getter
        // to follow a replacement runtime, so the provider is mandatory in that case.
        if (pauseAudio is not null && currentRuntime is null)
            throw new ArgumentException("Recovery requires a current verified runtime provider; stopped hosts cannot be reused", nameof(currentRuntime));
        initialRuntime = runtime;
        this.currentRuntime = currentRuntime;
        this.configure = configure;
        this.project = project;
        this.evidence = evidence;
        this.selectHeadphone = selectHeadphone;
        this.stopAudio = stopAudio;
        this.preferences = preferences;
        reads = diagnostics ?? StateReadDiagnostics.Current;
        this.gameAudioIsFlowing = gameAudioIsFlowing;
        this.releaseAudio = releaseAudio;
        this.accountIssue = accountIssue;
        this.accountAction = accountAction;
        // Consulted only by ObserveHeadphonesAsync, and only while no headphone id is known.
        this.defaultHeadphone = defaultHeadphone ?? PhysicalHeadphoneInventory.DefaultPhysicalId;
        // Without an explicit mapping, the available steps come from the initial runtime's
        // LoudMask.
        this.mapping = mapping ?? SoundControlMapping.FromCaps(runtime.LoudMask);
        var saved = preferences?.Load();
        if (saved is not null)
        {
            desired = saved.Selection;
            headphoneId = saved.HeadphoneId;
        }
        // A saved or default selection on the mapping's unavailable protection step is moved to
        // step 2, the level the default selection uses.
        if (desired.ProtectionLevel == this.mapping.UnavailableProtectionStep)
            desired = desired with { ProtectionLevel = 2 };

        // Recovery starts from the saved headphone id, which may be null.
        if (pauseAudio is not null)
            recovery = new HeadphoneRouteRecovery(selectHeadphone, pauseAudio, headphoneId);
    }

    /// <summary>Exact reason the newest explicit step selection was unavailable; null means the current selection is proven.</summary>
    public string? PendingControlReason { get; private set; }

    /// <summary>Current loopback proof; evidence read failures are ordinary and non-fatal.</summary>
    public bool GameAudioIsFlowing
    {
        // An injected probe wins; otherwise all seven evidence flags must be true, so a Complete
        // result with GamePeakNonzero false still yields false.
        get
        {
            try
            {
                return gameAudioIsFlowing?.Invoke()
                    ?? evidence() is { Complete: true, VirtualHealthy: true, HeadphoneConnected: true, RoutedToSelectedHeadphone: true,
                        GameSessionActive: true, GamePeakNonzero: true, CapturedNonzero: true };
            }
            catch (Exception exception)
            {
                // A failed probe is logged and clears connection tracking, so stale flow state is
                // not reused.
                reads.Failure("BetaPresentationBinding." + nameof(GameAudioIsFlowing), exception);
                connection.Reset();
                return false;
            }
        }
    }

    /// <summary>
    /// Accumulates evidence across reads; it is reset on headphone changes, readiness flips and
    /// failed reads.
    /// </summary>
    private readonly GameConnection connection = new();
    /// <summary>
    /// Default selection, replaced in the constructor by saved preferences when any exist.
    /// </summary>
    private SoundSelection desired = new(false, 2, 2);
    /// <summary>
    /// Base for Disconnected if the very first Read fails before a real snapshot exists.
    /// </summary>
    private PresentationSnapshot last = new(false, new SoundDisplay(false, false, new SoundSelection(false, 2, 2)), AccountBannerKind.None);
    /// <summary>
    /// Resolved on every access, so each method sees the provider's current runtime.
    /// </summary>
    private BetaRuntime runtime => currentRuntime?.Invoke() ?? initialRuntime;

    public PresentationSnapshot Read()
    {
        // Names the phase in progress, so a throw inside evidence() is logged as
        // BetaPresentationBinding.Read.evidence.
        var read = "runtime";
        try
        {
            var current = runtime;
            // A new runtime instance has not received controls yet, so submission is re-armed.
            if (!ReferenceEquals(controlRuntime, current))
            {
                controlRuntime = current;
                controlsSubmitted = false;
            }

            read = "configure";
            // Retried on each Read until a receipt reports Submitted; a null receipt or false
            // keeps retrying, and an unmappable selection is never sent.
            if (!controlsSubmitted && mapping.TryMap(desired, out var controls))
                controlsSubmitted = configure(controls)?.Submitted == true;

            read = "projection";
            var view = current.Flow.View;
            // An external projection overrides the session's native host state.
            var host = project() ?? current.Session.Native;
            // Login and expiry are stored before the later phases, so a failure further on still
            // leaves these fresh values in the disconnected copy.
            last = last with { LoggedIn = view.Account.LoggedIn, TrialEndsAt = view.Account.ExpiresAt };
            read = "banner";
            // Beta accounts, accounts with a beta profile and accounts with a revocation code use
            // the beta banner; all others use the trial-day banner. The pause flag is set only
            // when a pause notice exists and host authorization is Disconnected or Expired.
            var policy = view.Account.IsBetaAccount || view.Account.BetaProfile is not null || view.Account.RevocationCode is not null
                ? AccountBannerState.ProjectBeta(
                    view.Account,
                    current.Session.UpdateRequired,
                    view.Effects.PauseNotice is not null && host.Authorization is HostState.Disconnected or HostState.Expired)
                : AccountBannerState.Project(
                    view.Account.LoggedIn,
                    view.Account.RemainingDays,
                    view.Account.ExpiresAt,
                    current.Session.UpdateRequired,
                    accountIssue?.Invoke() == AccountBannerKind.OtherComputer,
                    view.Effects.PauseNotice is not null && host.Authorization is HostState.Disconnected or HostState.Expired);
            read = "evidence";
            var observedEvidence = evidence();
            // Until recovery is ready, the audio is reported as not routed to the selected
            // headphone, whatever the evidence says.
            if (recovery is not null && !recovery.Ready)
                observedEvidence = observedEvidence with { RoutedToSelectedHeadphone = false };
            var signedIn = view.Account.LoggedIn;
            var access = view.Account.LoggedIn;
            // A beta account counts as active when its profile status is missing or ACTIVE and the
            // beta has not ended; other accounts need at least one remaining day.
            var beta = view.Account.IsBetaAccount
                ? view.Account.BetaProfile?.Status is null or "ACTIVE" && !view.Account.BetaEnded
                : view.Account.RemainingDays > 0;
            // When no headphone was chosen, the environment report's headphone is used. The
            // revocation flag is set only when signed out, a revocation code exists and routing
            // was confirmed.
            last = new PresentationSnapshot(
                signedIn,
                SoundState.Project(
                    access,
                    beta,
                    policy,
                    host,
                    connection.Observe(observedEvidence),
                    desired,
                    headphoneId ?? current.Flow.EnvironmentReport?.Headphones?.Id,
                    mapping),
                policy,
                view.Account.ExpiresAt,
                !view.Account.LoggedIn && view.Account.RevocationCode is not null && view.FirstRun.RoutingConfirmed,
                AccountBannerState.BetaText(view.Account, policy));
        }
        catch (Exception exception)
        {
            reads.Failure("BetaPresentationBinding.Read." + read, exception);
            connection.Reset();
            last = Disconnected(last);
        }
        return last;
    }

    /// <summary>
    /// Keeps every field and only clears Enhanced and Connected on the sound display.
    /// </summary>
    internal static PresentationSnapshot Disconnected(PresentationSnapshot value) =>
        value with { Sound = value.Sound with { Enhanced = false, Connected = false } };
    public Task SelectAsync(SoundSelection value)
    {
        // Both levels must lie in 0..4; an out-of-range value throws before any state changes.
        if (value.FootstepLevel is < 0 or > 4 || value.ProtectionLevel is < 0 or > 4)
            throw new ArgumentOutOfRangeException(nameof(value));
        // An unmappable step leaves the desired selection and the stored preferences untouched and
        // records the reason.
        if (!mapping.TryMap(value, out var controls))
        {
            PendingControlReason = "PROTECTION_STEP_UNSUPPORTED";
            return Task.CompletedTask;
        }
        PendingControlReason = null;
        desired = value;
        preferences?.Save(new SoundPreferences(desired, headphoneId));
        // Pushes the controls immediately; if the receipt is not Submitted, Read retries later.
        controlsSubmitted = configure(controls)?.Submitted == true;
        return Task.CompletedTask;
    }
    public async Task SelectHeadphoneAsync(string id)
    {
        // The id and the preferences are updated only after the route switch completes, so a
        // throwing switch keeps the previous headphone.
        if (recovery is null) await selectHeadphone(id);
        else await recovery.SelectAsync(id);
        headphoneId = id;
        controlsSubmitted = false;
        preferences?.Save(new SoundPreferences(desired, headphoneId));
        connection.Reset();
    }
    public async Task ObserveHeadphonesAsync(HeadphoneChoice[] devices)
    {
        // Without recovery there is no readiness to track, so device lists are ignored.
        if (recovery is null) return;
        var ready = recovery.Ready;
        // The default physical headphone is offered only while nothing has been chosen yet.
        await recovery.ObserveAsync(devices, headphoneId is null ? defaultHeadphone() : null);
        // A readiness flip in either direction forces resubmission and fresh connection evidence.
        if (ready != recovery.Ready)
        {
            controlsSubmitted = false;
            connection.Reset();
        }
        // Adopts and persists whatever headphone recovery settled on, including null.
        if (headphoneId != recovery.SelectedId)
        {
            headphoneId = recovery.SelectedId;
            preferences?.Save(new SoundPreferences(desired, headphoneId));
        }
    }
    /// <summary>
    /// Offline refreshes the lease and UpdateRequired checks for updates on the current runtime;
    /// every other kind goes to accountAction, or completes at once without it.
    /// </summary>
    public Task BannerActionAsync(AccountBannerKind kind) => kind switch
    {
        AccountBannerKind.Offline => runtime.Flow.RefreshLeaseAsync(),
        AccountBannerKind.UpdateRequired => runtime.CheckUpdatesAsync(),
        _ => accountAction?.Invoke(kind) ?? Task.CompletedTask
    };
    public ValueTask DisposeAsync() => new(disposal ??= DisposeCoreAsync());

    private async Task DisposeCoreAsync()
    {
        if (recovery is not null) await recovery.DisposeAsync();
        await stopAudio();
        // Audio release runs even when runtime disposal throws.
        try
        {
            await runtime.DisposeAsync();
        }
        finally
        {
            if (releaseAudio is not null) await releaseAudio();
        }
    }
}
