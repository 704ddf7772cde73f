/*
 * Runs an audio client core that owns one BetaRuntime built over a NativeHost, together with an
 * audio route, an update service, a presentation binding, a debug controller and an RPC host. The
 * constructor starts a background loop. The loop starts the runtime and then, every 250 ms, drains
 * queued headphone commands, attaches or drops the route according to the first-run auto-connect
 * setting, and refreshes a logged-in account every 30 seconds. A one-slot semaphore serialises
 * runtime start, runtime replacement, account actions and page actions; most callers try it
 * without waiting and either skip or throw a busy error. The projections lock covers snapshot
 * reads and the swap of runtime, host and attachment state. Disposal happens once: it stops the
 * loop, then tears down RPC, sound and updates.
 */
using Calmenex.Engine;
using Calmenex.Installation;
using Calmenex.Presentation;
using System.Linq;

namespace Calmenex.Beta;

internal sealed class BetaClientCore : IClientPresentationBinding, IAsyncDisposable, IHeadphoneInventoryBinding, IClientPresentationPeerBinding
{
    private readonly bool singleInstance;
    private readonly BetaConfiguration configuration;
    private readonly string storage;
    private readonly string version;
    private readonly Func<NativeHost> makeHost;
    private readonly IC20Route route;
    private readonly Func<BetaOutputChoice[]> outputs;
    private readonly Func<string, EnvironmentReport> environment;
    private readonly Func<ICableHelper>? helper;
    /// <summary>
    /// Guards the swap of current, host and attached in ReplaceCore, as well as lastRead,
    /// observedInventory and the snapshot reads, so that readers never see a half-replaced runtime.
    /// </summary>
    private readonly object projections = new();
    /// <summary>
    /// Guards the two pending command fields. Each new command overwrites the previous one, so only
    /// the latest inventory and the latest headphone choice survive until the loop drains them.
    /// </summary>
    private readonly object soundCommands = new();
    /// <summary>
    /// One-slot gate for transitions; a CurrentCount of zero means some start, replacement, account
    /// action or page action holds it.
    /// </summary>
    private readonly SemaphoreSlim transition = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private HeadphoneChoice[]? pendingInventory;
    /// <summary>
    /// Last inventory drained from the presentation side. Once it is set, AvailableOutputs only
    /// keeps outputs that this inventory also marks as verified.
    /// </summary>
    private HeadphoneChoice[]? observedInventory;
    private string? pendingHeadphone;
    private readonly BetaUpdates updates;
    private readonly BetaPresentationBinding sound;
    private readonly BetaDebug.BetaDebugController debug;
    private readonly C20RpcHost rpc;
    private readonly Task work;
    private readonly StateReadDiagnostics reads;
    private C20PagesSnapshot lastPages;
    private BetaRuntime current;
    private NativeHost host;
    private string? headphone;
    /// <summary>
    /// Set by Synchronize after route.Start and cleared by every runtime replacement. While it is
    /// false, the route callbacks given to the sound binding return null.
    /// </summary>
    private volatile bool attached;
    private volatile bool disposed;
    /// <summary>
    /// Set by disposal and by ApplyUpdate, and never cleared. It stops loop work, Synchronize and
    /// Replace.
    /// </summary>
    private volatile bool closing;
    /// <summary>
    /// True only while Authenticate runs, so that Read reports the account as logged out during
    /// that window.
    /// </summary>
    private volatile bool authenticating;
    /// <summary>
    /// Initial disconnected snapshot, which is the base for failure fallbacks until a read
    /// succeeds.
    /// </summary>
    private PresentationSnapshot lastRead = new(
        false,
        new(false, false, new(false, 2, 2), null, 3, false),
        AccountBannerKind.None,
        null,
        false,
        null,
        null);
    private readonly object disposalGate = new();
    private Task? disposal;
    private string? error;
    internal string? LastError => error;
    internal string ReadDiagnosticDirectory => route.DebugContext.SessionDirectory;

    /// <summary>
    /// Fallback page model: the last good pages with the game disconnected, authorization
    /// Disconnected, flags zero, controls not applied and a user-facing pause notice.
    /// </summary>
    internal C20PagesSnapshot ReadFailurePages => lastPages with
    {
        GameConnected = false,
        View = lastPages.View with
        {
            Effects = lastPages.View.Effects with
            {
                Authorization = HostState.Disconnected,
                EffectiveFlags = 0,
                ControlsApplied = false,
                PauseNotice = "状态读取暂不可用，请重新检查或联系客服。"
            }
        }
    };
    internal bool HasWpfApplication => System.Windows.Application.Current is not null;

    /// <summary>
    /// Version keeps three components of the assembly version. The host factory builds a new
    /// NativeHost from the package manifest and references on every call, and the environment
    /// reader reloads the stored virtual endpoint id on every check.
    /// </summary>
    internal BetaClientCore(BetaBuildInputs inputs, string storage, bool singleInstance) : this(singleInstance, inputs.Configuration, typeof(BetaClientCore).Assembly.GetName().Version!.ToString(3), storage, inputs.UpdatePublicKey, () => new(inputs.Package.HostManifest(), inputs.Package.References()), new C20AudioRoute(), ReadOutputs, id =>
    {
        EnvironmentReadTrace.Mark("routing.load", "unknown", null);
        return EnvironmentCheck.Read(new BetaRoutingStore(storage).Load()?.VirtualEndpointId, id);
    })
    {
    }

    private BetaClientCore(bool singleInstance, BetaConfiguration configuration, string version, string storage, string publicKey, Func<NativeHost> makeHost, IC20Route route, Func<BetaOutputChoice[]> outputs, Func<string, EnvironmentReport> environment, Func<ICableHelper>? helper = null)
    {
        ClientProcessRole.RequireAudioCore();
        this.singleInstance = singleInstance;
        this.configuration = configuration;
        this.version = version;
        this.storage = storage;
        this.makeHost = makeHost;
        this.route = route;
        this.outputs = outputs;
        this.environment = environment;
        this.helper = helper;
        // Sound preferences take priority over the routing store's headphone endpoint; the field
        // stays null if neither store has a value.
        headphone = new SoundPreferencesStore(storage).Load()?.HeadphoneId ?? new BetaRoutingStore(storage).Load()?.HeadphoneEndpointId;
        updates = new(configuration, publicKey, version);
        // A throwing constructor returns no object to dispose later, so a failed host creation
        // disposes the already-built updates, route, semaphore and token source here. Errors
        // during that cleanup are recorded rather than thrown, so the original exception still
        // propagates.
        try { host = makeHost(); }
        catch
        {
            try { updates.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            catch (Exception ex) { StateReadDiagnostics.Record("BetaClientCore.bootstrap.updates", ex); }
            try { route.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            catch (Exception ex) { StateReadDiagnostics.Record("BetaClientCore.bootstrap.route", ex); }
            transition.Dispose();
            lifetime.Dispose();
            throw;
        }
        current = Runtime(host);
        // The factory reads current on each call, so the route follows later runtime replacements.
        route.SetHostFactory(() => current.AudioHost);
        reads = new(route.DebugContext.SessionDirectory);
        // Seeds lastPages with no outputs and not connected, so ReadFailurePages has a base before
        // Pages has ever succeeded.
        lastPages = new(current.Flow.View, updates.View, version, Array.Empty<BetaOutputChoice>(), headphone, false);
        debug = new(route.DebugContext, version, new(version, storage, null));
        // The route callbacks return null until a route is attached. Replace(null) and
        // ReleaseRoute are handed over as callbacks the binding may invoke.
        sound = new(current, c => attached ? route.Configure(c) : null, () => attached ? route.State : null, Evidence, SelectHeadphoneAsyncCore, () => Task.Run(route.Join), new SoundPreferencesStore(storage), null, null, () => Replace(null), ReleaseRoute, defaultHeadphone: () => headphone, currentRuntime: () => current, diagnostics: reads);
        rpc = new(this);
        // Started last, because Work reads current, transition and lifetime, which must all be
        // assigned first.
        work = Task.Run(Work);
    }

    private BetaRuntime Runtime(NativeHost native)
    {
        // Every runtime shares the same update service; the cable helper factory, if given, is
        // invoked again for each runtime.
        var runtime = new BetaRuntime(configuration, native, singleInstance: singleInstance, currentVersion: version, storageDirectory: storage, sessionDirectory: route.DebugContext.SessionDirectory, cableHelper: helper?.Invoke(), sharedUpdates: updates);
        // The lambda reads the headphone field when the inventory is taken, not when the runtime
        // is built.
        runtime.Flow.PrepareEnvironmentInventory(() => ReadInventory(headphone));
        return runtime;
    }

    private BetaEnvironmentInventory ReadInventory(string? selected)
    {
        EnvironmentReadTrace.Mark("physical_inventory", "render", null);
        var physical = outputs().Where(x => x.PhysicalVerified).ToArray();
        // Prefers the selected id if it is among the verified outputs, then the Windows default,
        // then the first verified output. For example, with verified outputs A (default) and B and
        // a selected C, the result is A; with no verified outputs it is null.
        var headphoneId = physical.FirstOrDefault(x => x.Id == selected)?.Id ?? physical.FirstOrDefault(x => x.WindowsDefault)?.Id ?? physical.FirstOrDefault()?.Id;
        EnvironmentReadTrace.Mark("environment_report", "headphones", headphoneId);
        var report = environment(headphoneId);
        // With no headphone and a read-only report, the report is evaluated again from its virtual
        // part alone.
        if (headphoneId is null && report.ReadOnly)
            report = EnvironmentCheck.Evaluate(report.Virtual, null);
        return new(report, physical);
    }

    /// <summary>
    /// Before any inventory has been observed, returns every verified runtime output. Afterwards it
    /// returns only those also verified in the observed inventory: runtime A and B with only B
    /// observed as verified gives [B].
    /// </summary>
    private BetaOutputChoice[] AvailableOutputs() => (current.Flow.EnvironmentInventory?.Outputs ?? Array.Empty<BetaOutputChoice>()).Where(x => x.PhysicalVerified && (observedInventory is null || observedInventory.Any(y => y.Id == x.Id && y.PhysicalVerified))).ToArray();
    private static BetaOutputChoice[] ReadOutputs()
    {
        var preferred = PhysicalHeadphoneInventory.DefaultPhysicalId();
        return PhysicalHeadphoneInventory.Read().Select(x => new BetaOutputChoice(x.Id, x.Name, x.PhysicalVerified, x.Id == preferred)).ToArray();
    }
    /// <summary>
    /// Returns the default evidence unless a route is attached and a headphone is known.
    /// </summary>
    private GameConnectionEvidence Evidence() => attached && headphone is not null ? route.Evidence(headphone) : default;

    public void AttachPresentationPeer(int pid) => rpc.AttachPeer(pid);

    public PresentationSnapshot Read()
    {
        lock (projections)
        {
            // After disposal, returns a fresh disconnected snapshot without touching the sound
            // binding.
            if (disposed) return new(false, new(false, false, new(false, 2, 2), null, 3, false), AccountBannerKind.None, null, false, null, null);
            // LoggedIn is masked while startup is pending or authentication is running. On
            // failure, the disconnected copy is stored as lastRead, so repeated failures keep
            // building on it.
            try { var next = sound.Read(); lastRead = next with
            {
                LoggedIn = next.LoggedIn && !current.Flow.StartupPending && !authenticating,
                BetaConnection = rpc.Connection
            }; return lastRead; }
            catch (Exception ex) { reads.Failure("BetaClientCore.Read", ex); return lastRead = BetaPresentationBinding.Disconnected(lastRead) with { BetaConnection = rpc.Connection }; }
        }
    }

    public bool GameAudioIsFlowing
    {
        get
        {
            if (disposed) return false;
            try { return sound.GameAudioIsFlowing; }
            catch (Exception ex) { reads.Failure("BetaClientCore.GameAudioIsFlowing", ex); return false; }
        }
    }
    /// <summary>
    /// Taken under the projections lock so the selection cannot interleave with a runtime swap.
    /// </summary>
    public Task SelectAsync(SoundSelection selection) { lock (projections) return disposed ? Task.CompletedTask : sound.SelectAsync(selection); }
    /// <summary>
    /// Copies the array and only queues it; the loop applies it on a later 250 ms tick.
    /// </summary>
    public Task ObserveHeadphonesAsync(HeadphoneChoice[] choices) { if (!disposed) lock (soundCommands) pendingInventory = choices.ToArray(); return Task.CompletedTask; }
    public Task SelectHeadphoneAsync(string id) { if (!disposed) lock (soundCommands) pendingHeadphone = id; return Task.CompletedTask; }
    /// <summary>
    /// OtherComputer and Expired banner actions are ignored here.
    /// </summary>
    public Task BannerActionAsync(AccountBannerKind kind) => kind is AccountBannerKind.OtherComputer or AccountBannerKind.Expired ? Task.CompletedTask : sound.BannerActionAsync(kind);

    private async Task Work()
    {
        try
        {
            // Startup holds the gate, so no replacement or account action can run until StartAsync
            // completes.
            await transition.WaitAsync(lifetime.Token);
            try { await current.StartAsync(ct: lifetime.Token); } finally { transition.Release(); }
            // TickCount64 is a monotonic millisecond counter; the first account refresh comes 30 s
            // after startup.
            var nextProfile = Environment.TickCount64 + 30000;
            while (!lifetime.IsCancellationRequested)
            {
                await Task.Delay(250, lifetime.Token);
                // While closing, the loop keeps waiting but does no work until cancellation ends
                // it.
                if (closing) continue;
                try
                {
                    await DrainSoundCommands();
                    await Synchronize();
                    if (Environment.TickCount64 >= nextProfile)
                    {
                        nextProfile = Environment.TickCount64 + 30000;
                        if (current.Session.Account.LoggedIn) await current.Session.RefreshAccountAsync(lifetime.Token);
                    }
                }
                catch (Exception ex) when (!lifetime.IsCancellationRequested)
                {
                    error = "control:" + ex.GetType().Name;
                    reads.Failure("BetaClientCore.Work.control", ex);
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { error = "startup:" + ex.GetType().Name; reads.Failure("BetaClientCore.Work.startup", ex); }
    }
    private async Task DrainSoundCommands()
    {
        // While a transition holds the gate, the queued commands stay pending for a later tick.
        if (transition.CurrentCount == 0) return;
        HeadphoneChoice[]? inventory;
        string? selected;
        // Both fields are taken and cleared in one locked step, so a command that arrives
        // afterwards is kept for the next drain.
        lock (soundCommands) { inventory = pendingInventory; selected = pendingHeadphone; pendingInventory = null; pendingHeadphone = null; }
        if (inventory is not null)
        {
            var changed = false;
            // Compares sorted id lists, so order is ignored but duplicates count: [B,A] matches
            // [A,B], while [A,A] does not match [A].
            lock (projections) { changed = observedInventory is null || !observedInventory.Select(x => x.Id).Order().SequenceEqual(inventory.Select(x => x.Id).Order()); observedInventory = inventory; }
            await sound.ObserveHeadphonesAsync(inventory);
            // The environment is checked again only when the set changed, the account is logged
            // in, an inventory exists, and some verified id is missing from the runtime's outputs.
            if (changed && current.Session.Account.LoggedIn && current.Flow.EnvironmentInventory is not null && inventory.Any(x => x.PhysicalVerified && !(current.Flow.EnvironmentInventory.Outputs ?? Array.Empty<BetaOutputChoice>()).Any(y => y.Id == x.Id)))
                await current.Flow.CheckEnvironmentAsync(ct: lifetime.Token, resetCableFailure: true);
        }
        if (selected is not null) await sound.SelectHeadphoneAsync(selected);
    }
    private async Task Synchronize()
    {
        // A zero-timeout wait never blocks; if the gate is busy, this tick skips synchronisation.
        if (disposed || closing || !await transition.WaitAsync(0)) return;
        try
        {
            var first = current.Flow.View.FirstRun;
            if (attached)
            {
                // With auto-connect off, an attached route is dropped by replacing the runtime,
                // which resets attached to false.
                if (!first.AutoConnectAudio) await ReplaceCore(null);
                return;
            }
            var report = current.Flow.EnvironmentReport;
            var selected = report?.Headphones?.Id;
            // Attaching needs auto-connect, a report headphone that is among the available
            // outputs, and a virtual endpoint.
            if (!first.AutoConnectAudio || selected is null || !AvailableOutputs().Any(x => x.Id == selected)) return;
            if (report!.Virtual is null) return;
            headphone = selected;
            route.Start(report.Virtual!.Id, selected);
            // Set only after Start returns, so a throwing Start leaves the route unattached.
            attached = true;
        }
        finally { transition.Release(); }
    }
    private async Task Replace(string? next)
    {
        // Returns at once if the gate is busy; the flags are checked again after acquiring, since
        // closing may have begun in the meantime.
        if (disposed || closing || transition.CurrentCount == 0) return;
        await transition.WaitAsync();
        try { if (!disposed && !closing) await ReplaceCore(next); }
        finally { transition.Release(); }
    }
    private async Task ReplaceCore(string? next)
    {
        // The old runtime, host and attachment state are captured before the swap so that they can
        // be released afterwards.
        var old = current; var oldHost = host; var oldAttached = attached;
        await Task.Run(route.Join);
        var preparedHost = makeHost();
        var prepared = Runtime(preparedHost);
        try
        {
            // Without a new headphone, the fresh flow inherits the old flow's environment.
            if (next is null) prepared.Flow.InheritEnvironment(old.Flow);
            prepared.Flow.PrepareEnvironmentInventory(() => ReadInventory(next ?? headphone));
            await prepared.StartAsync(ct: lifetime.Token);
        }
        catch { await prepared.DisposeAsync(); preparedHost.Dispose(); throw; }
        lock (projections)
        {
            current = prepared; host = preparedHost; attached = false; if (next is not null) headphone = next;
        }
        // The old host is disposed here only if it was not attached when the swap began.
        await old.DisposeAsync(); if (!oldAttached) oldHost.Dispose();
    }
    private async Task SelectHeadphoneAsyncCore(string id)
    {
        // Only an available verified output can be chosen; any other id throws a user-facing
        // error.
        if (!AvailableOutputs().Any(x => x.Id == id)) throw new InvalidOperationException("请选择实体耳机；设备有变化时请重新检查电脑环境");
        if (!await transition.WaitAsync(0)) throw new BetaAccountException("正在准备连接，请稍后重试", false);
        // A different id rebuilds the runtime around it; the same id keeps the runtime.
        // Synchronize then runs after the gate is released and may attach the route.
        try { if (disposed || closing) return; if (headphone != id) await ReplaceCore(id); else headphone = id; }
        finally { transition.Release(); }
        await Synchronize();
    }
    internal C20PagesSnapshot Pages()
    {
        lock (projections)
        {
            try
            {
                // While a transition holds the gate, the ConnectAudio action bit is cleared from
                // the model.
                var model = current.Flow.View; if (transition.CurrentCount == 0) model = model with { FirstRun = model.FirstRun with { Actions = model.FirstRun.Actions & ~BetaActions.ConnectAudio } };
                // The shown headphone is the report's headphone if present, otherwise the field.
                return lastPages = new(model, updates.View, version, AvailableOutputs(), current.Flow.EnvironmentReport?.Headphones?.Id ?? headphone, sound.Read().Sound.Connected);
            }
            catch (Exception ex) { reads.Failure("BetaClientCore.Pages", ex); return ReadFailurePages; }
        }
    }
    internal bool IsRecording => debug.IsRecording;
    internal int RecordingCount => debug.RecordingCount;
    internal Task PrepareDebugExport() => debug.PrepareExportAsync();
    internal event Action<string> DebugNotice { add => debug.Notice += value; remove => debug.Notice -= value; }
    internal Task ToggleRecording() => debug.ToggleRecordingAsync();
    internal Task<bool> Mark() => debug.MarkAsync();
    internal Task<BetaDebug.BetaDebugExportResult> Export(string destination, CancellationToken ct) => debug.ExportAsync(destination, ct);
    internal async Task Authenticate(C20Login request, CancellationToken ct)
    {
        // Fails fast with a busy error; the authenticating flag masks LoggedIn in Read until the
        // flow finishes.
        if (!await transition.WaitAsync(0, ct)) throw new BetaAccountException("正在准备连接，请稍后重试", false);
        authenticating = true;
        try { await current.Flow.AuthenticateAsync(current.Session.AccountAuthentication ?? throw new InvalidOperationException("账号接口尚未接入"), new BetaAccountRequest(request.Account, request.Password, request.Invitation), ct); }
        finally { authenticating = false; transition.Release(); }
    }
    internal async Task Password(C20Password request, CancellationToken ct)
    {
        if (!await transition.WaitAsync(0, ct)) throw new BetaAccountException("正在准备连接，请稍后重试", false);
        try { await current.Session.ChangePasswordAsync(new BetaPasswordChangeRequest(request.OldPassword, request.NewPassword), ct); } finally { transition.Release(); }
    }
    internal async Task Act(BetaPageAction action, CancellationToken ct)
    {
        // Logout waits for the gate; every other action fails fast when it is busy.
        if (action == BetaPageAction.Logout) await transition.WaitAsync(ct);
        else if (!await transition.WaitAsync(0, ct)) throw new BetaAccountException("正在准备连接，请稍后重试", false);
        try { switch (action) { case BetaPageAction.Recheck: await current.Flow.CheckEnvironmentAsync(ct: ct, resetCableFailure: true); await current.Flow.StartCableChecksAsync(ct); break; case BetaPageAction.InstallCable: await current.Flow.BeginCableAsync(ct); break; case BetaPageAction.RepairCableNames: await current.Flow.RestoreDeviceNamesAsync(ct); break; case BetaPageAction.RestoreCable: await current.Flow.PrepareUninstallAsync(false, ct); break; case BetaPageAction.SkipCable: current.Flow.ChooseCable(DriverChoice.Skip); break; case BetaPageAction.RetryService: await current.Flow.RefreshServiceAsync(ct); break; case BetaPageAction.PrepareGuideBridge: current.Flow.PrepareGuideBridge(); break; case BetaPageAction.ConfirmRouting: current.Flow.ConfirmRouting(true); break; case BetaPageAction.RefreshAccount: await current.Session.RefreshAccountAsync(ct); break; case BetaPageAction.Logout: await current.Flow.LogoutAsync(ct); break; case BetaPageAction.CheckUpdates: await current.CheckUpdatesAsync(ct); break;
            case BetaPageAction.ApplyUpdate:
                if (!updates.View.CanApply) throw new InvalidOperationException("更新尚未准备好");
                // Marks closing so the loop, Synchronize and Replace stop, closes the flow, joins
                // the route, and only then schedules the update.
                closing = true; current.Flow.Close(CloseChoice.Exit, false); await Task.Run(route.Join); current.ScheduleUpdateAfterAudioStopped(); break;
            default: throw new ArgumentException("页面动作不可用"); } }
        finally { transition.Release(); }
    }
    private async Task ReleaseRoute()
    {
        // The route's release callback disposes the debug controller and the current runtime; the
        // host is disposed afterwards only when not attached.
        await route.ReleaseAsync(async () => { await debug.DisposeAsync(); await current.DisposeAsync(); });
        if (!attached) host.Dispose();
    }
    public ValueTask DisposeAsync()
    {
        // The first caller starts DisposeCore and every later caller receives the same task.
        lock (disposalGate) return new(disposal ??= DisposeCore());
    }
    private async Task DisposeCore()
    {
        // The flags are set before cancellation so the read and loop paths stop. Work handles its
        // own exceptions, so awaiting it does not throw.
        disposed = true; closing = true; lifetime.Cancel(); await work;
        // Sound is disposed while holding the gate, so it cannot overlap a replacement. Updates
        // and the token source are disposed in finally blocks, so they are released even if RPC or
        // sound disposal throws.
        try { await rpc.DisposeAsync(); } finally { await transition.WaitAsync(); try { await sound.DisposeAsync(); } finally { transition.Release(); await updates.DisposeAsync(); lifetime.Dispose(); } }
    }
}
