/*
 * Drives the beta client's account and first-run pages by combining the session, an environment
 * check, the first-run status and the virtual cable setup into one view model. The page and action
 * flags in that view gate most public commands through Require. Environment reads go through
 * environmentCheck.Run. Its callback stores the report with SetEnvironment, which rebuilds
 * firstRun and restores saved routing, and then passes the device state to the cable setup. Cable
 * operations take CheckEnvironmentAsync as their recheck callback. The closed and singleInstance
 * flags block nearly every action and select their own pages.
 */
using Calmenex.Engine;
using Calmenex.Installation;
using System.Text.Json;
using Calmenex.Presentation;

namespace Calmenex.Beta;

/// <summary>
/// The routing store, log directory and cable setup are optional; without a cable setup, a default
/// one keeps its progress under a calmenex folder in local application data.
/// </summary>
internal sealed class BetaFlow(BetaSession session, bool singleInstance, IBetaRoutingStore? routing = null, string? logDirectory = null, CableSetup? cable = null)
{
    private readonly BetaSession session = session;
    private readonly bool singleInstance = singleInstance;
    /// <summary>
    /// Null until the first report arrives; SetEnvironment replaces it with a fresh flow for each
    /// report.
    /// </summary>
    private FirstRunFlow? firstRun;
    private EnvironmentReport? environment;
    /// <summary>
    /// Set by a Cancel driver choice or an exiting Close decision; once set, the view shows the
    /// Closed page and environment checks throw.
    /// </summary>
    private bool closed;
    private readonly IBetaRoutingStore? routing = routing;
    private readonly string? logDirectory = logDirectory;
    /// <summary>
    /// Hides advisory issues from the view until the next report resets it.
    /// </summary>
    private bool advisoryDismissed;
    private bool guideBridgePrepared;
    private readonly CableSetup cable = cable
        ?? new CableSetup(new CableHelper(), new CableProgressStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calmenex")));
    /// <summary>
    /// Copied from BuildAllowsDriverOperations, which is true here, so the install, remove and
    /// restore paths are all live.
    /// </summary>
    private readonly bool driverOperationsAllowed = BuildAllowsDriverOperations;
    /// <summary>
    /// When null, checks fall back to EnvironmentCheck.Read with no extra inventory data.
    /// </summary>
    private Func<BetaEnvironmentInventory>? environmentReader;
    /// <summary>
    /// Not readonly because InheritEnvironment replaces it with a forked copy.
    /// </summary>
    private BetaEnvironmentCheck environmentCheck = new(logDirectory);
    internal BetaEnvironmentInventory? EnvironmentInventory { get; private set; }
    internal Action? FirstSetupPrepared { get; set; }
    internal bool StartupPending { get; set; }

    internal bool EnvironmentPrepared => firstRun is not null || environmentCheck.Attempted;

    /// <summary>
    /// Carries check results, the report, the first-run state and the dismissal flags over from a
    /// previous flow; closed, routing and cable are not copied.
    /// </summary>
    internal void InheritEnvironment(BetaFlow prior)
    {
        environmentCheck = prior.environmentCheck.ForkState();
        environment = prior.environment;
        firstRun = prior.firstRun;
        EnvironmentInventory = prior.EnvironmentInventory;
        advisoryDismissed = prior.advisoryDismissed;
        guideBridgePrepared = prior.guideBridgePrepared;
    }
    /// <summary>
    /// Loads from the store on every read instead of caching the result.
    /// </summary>
    internal bool HasSavedRouting => routing?.Load() is not null;

    /// <summary>
    /// A null reader leaves any earlier reader in place; a non-null one is wrapped with no extra
    /// inventory data.
    /// </summary>
    internal void PrepareEnvironment(Func<EnvironmentReport>? read)
    {
        if (read is not null)
            environmentReader = () => new BetaEnvironmentInventory(read(), null);
    }

    internal void PrepareEnvironmentInventory(Func<BetaEnvironmentInventory>? read) => environmentReader = read;

    /// <summary>
    /// Does nothing until the user is logged in on an open, single instance. The environment check
    /// runs only if no report or attempt exists yet, and it keeps any cable failure.
    /// FirstSetupPrepared fires only when a report exists and the check is neither running nor
    /// failed.
    /// </summary>
    internal async Task EnsureFirstSetupAsync(CancellationToken ct = default)
    {
        if (!session.Account.LoggedIn || closed || !singleInstance) return;
        if (firstRun is null && !environmentCheck.Attempted)
            await CheckEnvironmentAsync(ct: ct, resetCableFailure: false).ConfigureAwait(false);
        if (environment is not null && !environmentCheck.Checking && environmentCheck.Failure is null)
            FirstSetupPrepared?.Invoke();
    }

    internal static bool BuildAllowsDriverOperations => true;
    public EnvironmentReport? EnvironmentReport => environment;
    private readonly ClientClosePolicy close = new();

    /// <summary>
    /// Throws instead of returning when closed or duplicated. While a cable operation is running it
    /// returns a completed task without reading devices. The result callback drops late results
    /// that arrive after the flow has closed.
    /// </summary>
    public Task CheckEnvironmentAsync(Func<EnvironmentReport>? read = null, CancellationToken ct = default, bool resetCableFailure = true)
    {
        if (closed || !singleInstance) throw new InvalidOperationException("First-run instance gate closed");
        if (cable.View.Stage == CableStage.Running && driverOperationsAllowed) return Task.CompletedTask;
        PrepareEnvironment(read);
        return environmentCheck.Run(environmentReader ?? (() => new BetaEnvironmentInventory(EnvironmentCheck.Read(), null)), inventory =>
        {
            if (closed) return;
            SetEnvironment(inventory.Report);
            EnvironmentInventory = inventory;
            if (driverOperationsAllowed)
            {
                var virt = inventory.Report.Virtual;
                // Reports whether the virtual device has a supported identity and whether it is
                // usable; for example, a device at 44100 Hz, or one with a nonzero channel count
                // other than 2, counts as not usable.
                cable.Rechecked(virt is not null && CableIdentity.Supported(virt.Cable), virt is { Rate: 48000, Channels: 2, Error: null });
                // Automatic callers pass false to skip this second recheck, so a failed cable
                // state stays visible until a user-started check.
                if (resetCableFailure) cable.Rechecked(null, true);
            }
        }, ct);
    }

    internal void SetEnvironment(EnvironmentReport report)
    {
        // Only read-only reports are accepted.
        if (!report.ReadOnly) throw new InvalidOperationException("Read-only environment check required");
        // Readiness and device identity are captured before the report is overwritten, so a
        // recheck on the same devices keeps the earlier routing confirmation.
        var wasReady = firstRun?.Status.ManualRoutingConfirmed == true;
        var sameCable = environment?.Virtual?.Id == report.Virtual?.Id
            && environment?.Headphones?.Id == report.Headphones?.Id;
        environment = report;
        firstRun = new(report, singleInstance);
        advisoryDismissed = false;
        guideBridgePrepared = false;
        var saved = routing?.Load();
        // Saved routing counts only if both the virtual and the headphone IDs match the new
        // report; a mismatched record is cleared.
        var restored = saved is not null
            && report.Virtual?.Id == saved.VirtualEndpointId
            && report.Headphones?.Id == saved.HeadphoneEndpointId;
        if (saved is not null && !restored) routing?.Clear();
        // Example: if the user confirmed routing and a recheck returns the same two device IDs,
        // confirmation holds even without a routing store.
        if (restored || (sameCable && wasReady)) firstRun.ConfirmManualRouting(true);
        if (logDirectory is not null)
        {
            try
            {
                Directory.CreateDirectory(logDirectory);
                // Writes the report as environment.json; any failure is recorded as a diagnostic
                // and never thrown.
                File.WriteAllBytes(Path.Combine(logDirectory, "environment.json"), JsonSerializer.SerializeToUtf8Bytes(report));
            }
            catch (Exception exception) { StateReadDiagnostics.Record("BetaFlow.environment.diagnostic", exception); }
        }
    }
    /// <summary>
    /// The choice must be allowed on the current page. Agree is rejected while driver operations
    /// are allowed, because installation has to go through the awaited path. Cancel closes the
    /// flow.
    /// </summary>
    public void ChooseCable(DriverChoice choice)
    {
        Require(choice switch { DriverChoice.Agree => BetaActions.AgreeCable, DriverChoice.Skip => BetaActions.SkipCable, _ => BetaActions.Cancel });
        if (driverOperationsAllowed && choice == DriverChoice.Agree) throw new InvalidOperationException("Use awaited ChooseCableAsync");
        firstRun!.ChooseDriver(choice);
        if (choice == DriverChoice.Cancel) closed = true;
    }

    /// <summary>
    /// Skip and Cancel, or any choice when driver operations are off, go to ChooseCable. Agree runs
    /// the install with an environment recheck.
    /// </summary>
    public async Task ChooseCableAsync(DriverChoice choice, bool allowAlongsideHifi = false, CancellationToken ct = default)
    {
        if (!driverOperationsAllowed || choice != DriverChoice.Agree)
        {
            ChooseCable(choice);
            return;
        }
        Require(BetaActions.AgreeCable);
        await cable.RunAsync(CableOperation.Install, () => CheckEnvironmentAsync(ct: ct), allowAlongsideHifi, ct, cable.RetryLimitReached).ConfigureAwait(false);
    }

    /// <summary>
    /// Require runs again after the awaited check because the page can change meanwhile. The method
    /// returns early if the check failed or a supported virtual device is already present.
    /// </summary>
    internal async Task BeginCableAsync(CancellationToken ct = default)
    {
        Require(BetaActions.AgreeCable);
        await CheckEnvironmentAsync(ct: ct, resetCableFailure: false).ConfigureAwait(false);
        if (environmentCheck.Failure is not null || environment?.Virtual is { } supported && CableIdentity.Supported(supported.Cable)) return;
        Require(BetaActions.AgreeCable);
        // Starts the install without awaiting completion; its recheck keeps cable failures and
        // does not take ct.
        await cable.BeginAsync(CableOperation.Install, () => CheckEnvironmentAsync(resetCableFailure: false), false, ct, cable.RetryLimitReached).ConfigureAwait(false);
    }
    /// <summary>
    /// Gated by RequireDriver rather than by the page's action flags.
    /// </summary>
    public Task RestoreDeviceNamesAsync(CancellationToken ct = default)
    {
        RequireDriver();
        return cable.RunAsync(CableOperation.RestoreNames, () => CheckEnvironmentAsync(ct: ct), false, ct, false);
    }

    public Task PrepareUninstallAsync(bool removeOwned = false, CancellationToken ct = default)
    {
        RequireDriver();
        // removeOwned chooses between removing the device and keeping it.
        return cable.RunAsync(removeOwned ? CableOperation.Remove : CableOperation.Retain, () => CheckEnvironmentAsync(ct: ct), false, ct, false);
    }
    private void RequireDriver()
    {
        if (!driverOperationsAllowed || closed || !singleInstance) throw new InvalidOperationException("Driver action unavailable");
    }
    /// <summary>
    /// Returns quietly unless the user is logged in on an open instance with a successful report
    /// and no cable operation or check in progress. Then it reads device names and resumes pending
    /// cable work at the same time.
    /// </summary>
    public async Task StartCableChecksAsync(CancellationToken ct = default)
    {
        if (!driverOperationsAllowed || !singleInstance || closed || !session.Account.LoggedIn
            || cable.View.Stage == CableStage.Running || environment is null || environmentCheck.Checking || environmentCheck.Failure is not null) return;
        await Task.WhenAll(cable.ReadNamesAsync(ct), cable.ResumeAsync(() => CheckEnvironmentAsync(ct: ct), ct)).ConfigureAwait(false);
    }
    public void ConfirmRouting(bool value)
    {
        Require(BetaActions.ConfirmRouting);
        firstRun!.ConfirmManualRouting(value);
        // The stored pair of device IDs is what SetEnvironment compares later to restore
        // confirmation.
        if (value) routing?.Save(new(environment!.Virtual!.Id, environment.Headphones!.Id));
        else routing?.Clear();
    }
    /// <summary>
    /// Hides advisories until the next environment report.
    /// </summary>
    public void ContinueEnvironment() { Require(BetaActions.Continue); advisoryDismissed = true; }
    public Task RefreshServiceAsync(CancellationToken ct = default) { Require(BetaActions.RefreshService); return session.RefreshPublicAsync(ct); }
    public async Task LoginAsync(string invitation, CancellationToken ct = default)
    {
        Require(BetaActions.Login);
        await session.LoginAsync(invitation, ct).ConfigureAwait(false);
        // After login, the first environment check starts automatically.
        await EnsureFirstSetupAsync(ct).ConfigureAwait(false);
    }
    internal async Task AuthenticateAsync(
        IBetaAccountAuthentication authentication,
        BetaAccountRequest request,
        CancellationToken ct = default)
    {
        Require(BetaActions.Login);
        await session.AuthenticateAsync(authentication, request, ct).ConfigureAwait(false);
        await EnsureFirstSetupAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Allows the legacy guide before routing is confirmed, provided the user is logged in.
    /// </summary>
    internal void PrepareGuideBridge()
    {
        Require(BetaActions.ConfirmRouting);
        guideBridgePrepared = true;
    }
    public Task RefreshLeaseAsync(CancellationToken ct = default) { Require(BetaActions.RefreshLease); return session.RefreshLeaseAsync(ct); }
    public Task RedeemAsync(string code, string idempotencyKey, CancellationToken ct = default) { Require(BetaActions.Redeem); return session.RedeemAsync(code, idempotencyKey, ct); }
    public Task LogoutAsync(CancellationToken ct = default) { Require(BetaActions.Logout); return session.LogoutAsync(ct); }
    public CloseDecision Close(CloseChoice? choice = null, bool remember = false)
    {
        var decision = close.Decide(choice, remember);
        // The flow closes only when the policy decides to exit.
        if (decision.Exit) closed = true;
        return decision;
    }
    private void Require(BetaActions action)
    {
        // Builds the whole view on each call, so the action must be among the flags of the page
        // that would be shown right now, including the extras that Done adds.
        if ((View.FirstRun.Actions & action) == 0) throw new InvalidOperationException("Action unavailable on this page");
    }
    /// <summary>
    /// Pages are chosen in priority order: closed, duplicate instance, cable installing, startup,
    /// update, loading, service, login, environment check, cable states, then the first-run steps.
    /// </summary>
    public BetaViewModel View
    {
        get
        {
            var account = session.Account;
            var info = session.Public;
            var native = session.Native;
            var notice = session.PauseNotice;
            var effects = new BetaEffectsView(native.Authorization, native.EffectiveFlags, native.ControlsApplied, notice, native.Recognition);
            // Only advisory issues in the Problem state are listed.
            var advisories = advisoryDismissed
                ? []
                : environment?.Issues.Where(x => FirstRunFlow.IsAdvisory(x.Code) && x.State == CheckState.Problem).ToArray() ?? [];
            var driver = cable.View;
            // Interrupted counts as busy alongside Running.
            var driverBusy = driverOperationsAllowed && driver.Stage is CableStage.Running
                or CableStage.Interrupted;
            // The guide bridge needs a ready environment and a quiet driver and check. Before
            // routing is confirmed it also needs PrepareGuideBridge and a login; after
            // confirmation, readiness is enough.
            var bridge = singleInstance && !closed && !driverBusy
                && !environmentCheck.Checking && environmentCheck.Failure is null
                && firstRun?.Status is { EnvironmentReady: true } status
                && (!status.ManualRoutingConfirmed
                    ? guideBridgePrepared && account.LoggedIn
                    : true);
            var auxiliary = !closed && singleInstance
                && (!driverOperationsAllowed || driver.Stage != CableStage.Running);
            // While driver operations are allowed, active, failed, reboot and conflict cable
            // stages take precedence over the first-run driver step.
            var step = driverOperationsAllowed
                ? driver.Stage switch
                {
                    CableStage.Running => DriverStep.Installing,
                    CableStage.RebootRequired => DriverStep.RebootRequired,
                    CableStage.Failed or CableStage.Interrupted => DriverStep.Failed,
                    CableStage.Conflict => DriverStep.Conflict,
                    _ => firstRun?.Status.Driver,
                }
                : firstRun?.Status.Driver;
            if (closed) return Done(BetaPage.Closed, BetaActions.None);
            if (!singleInstance) return Done(BetaPage.DuplicateInstance, BetaActions.ContactSupport, "请先正常退出另一个客户端实例。");
            // While a cable operation runs, only checking and support are offered; a separate
            // message covers a helper that has not returned.
            if (driverOperationsAllowed && driver.Stage == CableStage.Running)
                return Done(BetaPage.CableInstalling, BetaActions.CheckEnvironment | BetaActions.ContactSupport,
                    driver.Reason == "C15_WAITING_HELPER"
                        ? "助手尚未返回，结果未知。可以查看状态、联系客服或收到托盘；请勿重复安装。"
                        : "正在处理虚拟声卡。可以查看状态、联系客服或收到托盘；不会重复启动助手。");
            if (StartupPending) return Done(BetaPage.AccountLoading);
            var serviceAction = BetaActions.RefreshService | BetaActions.CheckUpdates | BetaActions.ContactSupport;
            if (session.UpdateRequired) return Done(BetaPage.UpdateRequired, serviceAction, "请更新到服务器要求的最低版本。");
            // Shows loading while a login is pending, or while service information is still being
            // fetched for the first time.
            if (account.LoginBusy && !account.LoggedIn || info.Bootstrap is null && info.Busy)
                return Done(BetaPage.AccountLoading);
            if (info.Bootstrap is null) return Done(BetaPage.ServiceInformation, serviceAction, info.Error);
            if (!account.LoggedIn) return Done(BetaPage.InvitationLogin, serviceAction | BetaActions.Login, account.Error);
            // These actions are used only by the Paused and Ready pages.
            var actions = serviceAction | BetaActions.CheckEnvironment | BetaActions.RefreshLease | BetaActions.Redeem | BetaActions.Logout;
            if (environmentCheck.Checking) return Done(BetaPage.EnvironmentCheck, BetaActions.ContactSupport, "正在读取音频设备，最多等待 10 秒。");
            if (environmentCheck.Failure is { } failure) return Done(BetaPage.EnvironmentProblem, BetaActions.CheckEnvironment | BetaActions.ContactSupport, failure);
            if (driverOperationsAllowed)
            {
                if (driver.Stage == CableStage.RebootRequired)
                    return Done(BetaPage.CableRebootRequired, BetaActions.CheckEnvironment | BetaActions.ContactSupport, "请手动重启电脑，重启后打开客户端会继续同一操作。" + driver.Reason);
                // Reinstall is offered only when the failed operation was an install. The message
                // depends on the reason and the attempt count: an install at 2 attempts asks for a
                // restart, and one at 1 attempt offers a retry. The exit code, attempts and reason
                // are appended.
                if (driver.Stage is CableStage.Failed or CableStage.Interrupted)
                    return Done(BetaPage.CableFailed, BetaActions.CheckEnvironment | BetaActions.ContactSupport |
                        (driver.Operation == CableOperation.Install ? BetaActions.AgreeCable : BetaActions.None),
                        (driver.Reason == "C15_SERVICE_DELETE_STUCK_CONTACT_SUPPORT"
                            ? "重启后仍无法完成旧驱动删除，请联系客服并提供下方错误码。"
                            : driver.Reason is "C15_SERVICE_DELETE_BOOT_UNKNOWN_CONTACT_SUPPORT" or "C15_SERVICE_DELETE_STATE_UNKNOWN_CONTACT_SUPPORT"
                                ? "无法确认旧驱动删除状态，请联系客服并提供下方错误码。"
                                : driver.Operation == CableOperation.Install
                                    ? driver.Attempts >= 2 ? "系统有未完成的驱动操作，请重启后点‘重新安装’。" : "操作未确认成功，可重新安装或联系客服。"
                                    : "操作未确认成功，请重新检查或联系客服。")
                        + "\n助手退出码：" + (driver.ExitCode?.ToString() ?? "未知") + " · 尝试次数：" + driver.Attempts + " / 2\n" + driver.Reason);
                if (driver.Stage == CableStage.Conflict) return Done(BetaPage.CableConflict, BetaActions.CheckEnvironment | BetaActions.ContactSupport, "虚拟声卡存在冲突，请处理后重新检查。" + driver.Reason);
                // A cancelled install returns to the consent page.
                if (driver.Stage == CableStage.Cancelled && driver.Operation == CableOperation.Install)
                    return Done(BetaPage.CableConsent, BetaActions.CheckEnvironment | BetaActions.AgreeCable | BetaActions.SkipCable | BetaActions.Cancel, "安装已取消，设备保持原状。是否安装虚拟声卡？");
            }
            if (firstRun is null) return Done(BetaPage.EnvironmentCheck, BetaActions.CheckEnvironment | BetaActions.ContactSupport, "请重新检查电脑环境。");
            var flow = firstRun.Status;
            // An unsupported virtual device identity blocks setup before consent.
            if (environment?.Virtual is { } cableRow && !CableIdentity.Supported(cableRow.Cable))
                return Done(BetaPage.EnvironmentProblem, BetaActions.CheckEnvironment | BetaActions.ContactSupport, "请先处理虚拟声卡身份冲突。");
            if (flow.Driver is DriverStep.NeedsConsent)
                return Done(BetaPage.CableConsent, BetaActions.CheckEnvironment | BetaActions.AgreeCable | BetaActions.SkipCable | BetaActions.Cancel,
                    driverOperationsAllowed ? "是否安装虚拟声卡？安装由独立助手请求一次管理员确认。" : "请先确认虚拟声卡安装选择；本机演练不会安装驱动。");
            if (!flow.EnvironmentReady) return Done(BetaPage.EnvironmentProblem, BetaActions.CheckEnvironment | BetaActions.ContactSupport, flow.NextAction);
            if (!flow.ManualRoutingConfirmed) return Done(BetaPage.ManualRouting, BetaActions.CheckEnvironment | BetaActions.ConfirmRouting, "请手动设置游戏输出并确认接入路径。");
            // Effects count as running only when authorization is Active or Original, or Pending
            // with an accepted original credential; otherwise the notice falls back to the account
            // error and then to a default text.
            if (native.Authorization is not (HostState.Active or HostState.Original)
                && !(native.Authorization == HostState.Pending && session.OriginalCredentialAccepted))
                return Done(BetaPage.Paused, actions, notice ?? account.Error ?? "音效已暂停，请刷新连接。");
            return Done(BetaPage.Ready, actions | BetaActions.ConnectAudio, account.Error);
            // Adds OpenLegacyGuide when the bridge holds, and adds Continue and ContactSupport for
            // logged-in auxiliary states; this is what lets ContinueEnvironment and
            // PrepareGuideBridge succeed on many pages. Advisory issues still Unknown are left
            // out, and restore or remove is masked unless auxiliary actions are allowed.
            BetaViewModel Done(BetaPage page, BetaActions actions = BetaActions.None, string? notice = null) => new(
                new BetaFirstRunView(page, actions
                    | (bridge ? BetaActions.OpenLegacyGuide : BetaActions.None)
                    | (account.LoggedIn && auxiliary && advisories.Length > 0 ? BetaActions.Continue : BetaActions.None)
                    | (account.LoggedIn && auxiliary ? BetaActions.ContactSupport : BetaActions.None),
                    environment?.Issues.Where(x => !FirstRunFlow.IsAdvisory(x.Code) || x.State != CheckState.Unknown).ToArray() ?? [],
                    step, firstRun?.Status.ManualRoutingConfirmed == true, notice, driverOperationsAllowed, advisories,
                    bridge),
                account,
                info,
                effects,
                new BetaCableView(driver with
                {
                    CanRestoreNames = driverOperationsAllowed && auxiliary && driver.CanRestoreNames,
                    CanRemove = driverOperationsAllowed && auxiliary && driver.CanRemove
                }, DriverOperationsAllowed: driverOperationsAllowed, RetainByDefault: true,
                 UninstallNotice: "请先手动把游戏输出改回耳机。默认保留虚拟声卡并恢复原名；移除仅适用于本软件安装的设备，操作可能需要重启。"));
        }
    }
}
