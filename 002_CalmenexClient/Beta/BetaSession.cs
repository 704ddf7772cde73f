/*
 * Keeps one client session with a feature API and keeps a native authority in step with it. Public
 * data (bootstrap, announcements, tutorial, service status) refreshes on its own path. An
 * invitation or account login runs through LoginCoreAsync, which binds the native authority, saves
 * the session, requests a first lease and starts a background Renew loop that keeps renewing
 * leases. All mutable fields are guarded by the control lock, and network calls are queued one at
 * a time on the requests semaphore. The generation counter rises on every login, restore and
 * clear, so any awaited result from a replaced session is dropped.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Calmenex.Engine;
using Calmenex.PublicApi;

namespace Calmenex.Beta;

internal sealed class BetaSession : IAsyncDisposable
{
    /// <summary>
    /// Built-in setup text used at start and whenever the server tutorial cannot be fetched or
    /// fails validation; tutorialFallback is true while it is shown.
    /// </summary>
    private const string DefaultTutorial =
        "① 在三角洲里：设置 → 声音 → 输出设备 → 选 calmenex（游戏里选这个）（没有这一项时，选名字里带 VB-Audio 的那一项（不要选 16 Ch））。不要修改 Windows 默认设备。\n" +
        "② 在 calmenex 设置中选择你的耳机；请勿将虚拟线选为耳机。\n" +
        "③ 连接后按需要开启音效。获得有效原生许可后启用；许可失效时保持原声。\n" +
        "④ 无声时检查游戏输出、耳机连接与系统音量；需要帮助请联系 QQ 群 100000001。\n" +
        "⑤ 退出或卸载前，把游戏输出改回你的耳机。";

    private readonly FeatureApiClient api;
    private readonly IBetaNativeAuthority native;
    private readonly BetaConfiguration configuration;
    /// <summary>
    /// Guards every mutable field; it is held only for short state changes, since a lock block
    /// cannot span an await.
    /// </summary>
    private readonly object control = new();
    /// <summary>
    /// Single slot that queues network work: login authentication, lease refreshes, SessionCall
    /// actions and the server logout. It is not reentrant, so a holder must release it before
    /// calling another method that waits on it.
    /// </summary>
    private readonly SemaphoreSlim requests = new(1, 1);
    /// <summary>
    /// Maximum count 1; a foreground lease refresh releases it so the Renew loop restarts its wait
    /// with a fresh delay instead of renewing on the old timer.
    /// </summary>
    private readonly SemaphoreSlim renewalWake = new(0, 1);
    private readonly ServiceStatusClient statusClient;
    private readonly TimeProvider clock;
    /// <summary>
    /// Cancelled by every Clear and replaced on login or restore, so requests linked to it stop
    /// when their session ends.
    /// </summary>
    private CancellationTokenSource binding = new();
    private readonly IBetaSessionStore? store;
    private readonly IBetaAccountAuthentication? defaultAccountAuthentication;
    private IBetaAccountAuthentication? accountAuthentication;
    /// <summary>
    /// Server error code from the 401 or 403 that ended the session; it must be set after Clear,
    /// which nulls it.
    /// </summary>
    private string? revocationCode;
    private BetaAccountProfile? betaProfile;
    /// <summary>
    /// Monotonic timestamp taken when betaProfile arrived, used with GetElapsedTime to age the
    /// server times in that profile.
    /// </summary>
    private long profileObservedAt;

    /// <summary>
    /// Exposes only the constructor default, not the authentication bound by the current login.
    /// </summary>
    internal IBetaAccountAuthentication? AccountAuthentication => defaultAccountAuthentication;

    /// <summary>
    /// GetInt32 excludes its upper bound, so this yields 840 to 960 whole seconds (14 to 16
    /// minutes).
    /// </summary>
    public static TimeSpan RenewalDelay() => TimeSpan.FromSeconds(RandomNumberGenerator.GetInt32(840, 961));

    /// <summary>
    /// Backoff of 5·2^(failures−1) seconds with the exponent clamped to 0..4 and the result capped
    /// at 60: 1→5 s, 2→10, 3→20, 4→40, 5 or more→60 (80 capped), and 0 or less→5.
    /// </summary>
    public static TimeSpan FailureDelay(int failures)
        => TimeSpan.FromSeconds(Math.Min(60, 5 * (1 << Math.Clamp(failures - 1, 0, 4))));

    private string? token;
    private long sessionExpires;
    /// <summary>
    /// Captured before each await; a changed value on return means the session was replaced or
    /// cleared, and the result is dropped.
    /// </summary>
    private long generation;
    /// <summary>
    /// Background Renew task; LogoutAsync and DisposeAsync detach it and await it after Clear has
    /// cancelled its token.
    /// </summary>
    private Task? renewal;
    private string tutorial = DefaultTutorial;
    private bool tutorialFallback = true;
    /// <summary>
    /// Monotonic timestamp paired with entitlement, set by Observe and by restore.
    /// </summary>
    private long observedAt;
    private UserDto? user;
    private EntitlementDto? entitlement;
    private FeatureBootstrapDto? bootstrap;
    private AnnouncementsDto? announcements;
    private ServiceStatus? serviceStatus;
    private bool statusStale = true;
    private bool disposed;
    private bool networkFailure;
    private bool updateRequired;
    private bool originalCredential;
    private string? error, publicError;
    /// <summary>
    /// Counters change with Interlocked and are read with Volatile.Read, so views can report
    /// progress without waiting for the operation.
    /// </summary>
    private int busy, loginBusy, leaseBusy, publicBusy, retryFailures;
    private long? restoredUserId;
    private long? lastRedeemedDays;

    public BetaSession(
        BetaConfiguration configuration,
        FeatureApiClient api,
        IBetaNativeAuthority native,
        ServiceStatusClient statusClient,
        TimeProvider? clock = null,
        IBetaSessionStore? store = null,
        IBetaAccountAuthentication? accountAuthentication = null)
    {
        this.configuration = configuration.Validate();
        this.api = api;
        this.native = native;
        this.statusClient = statusClient;
        this.clock = clock ?? TimeProvider.System;
        this.store = store;
        defaultAccountAuthentication = accountAuthentication;
    }

    /// <summary>
    /// Expiry is compared in Unix seconds, so a token past its expiry counts as logged out even
    /// before Clear removes it.
    /// </summary>
    private bool LoggedIn => token is not null && sessionExpires > clock.GetUtcNow().ToUnixTimeSeconds();
    /// <summary>
    /// False until a bootstrap with the expected protocol string and a minimum build at or below
    /// ours has been fetched, so login is refused before the first successful RefreshPublicAsync.
    /// </summary>
    public bool VersionAllowed { get { lock (control) return !updateRequired && bootstrap is { Protocol: "EVP-L3" } d && d.MinClientBuild <= configuration.ClientBuild; } }
    /// <summary>
    /// With no bootstrap, the lifted comparison against null is false, so only a server rejection
    /// sets this.
    /// </summary>
    public bool UpdateRequired { get { lock (control) return updateRequired || bootstrap?.MinClientBuild > configuration.ClientBuild; } }
    public bool OriginalCredentialAccepted { get { lock (control) return LoggedIn && originalCredential; } }
    public long? LastRedeemedDays { get { lock (control) return lastRedeemedDays; } }
    /// <summary>
    /// After a network failure, once native authorization has expired, a connection message
    /// replaces the native pause message.
    /// </summary>
    public string? PauseNotice { get { lock (control) { var p = native.Project(); return networkFailure && p.Authorization == HostState.Expired ? "暂时无法连接服务器，音效已暂停" : p.PauseMessage; } } }
    /// <summary>
    /// Backoff while failures are counted, otherwise the normal randomized delay.
    /// </summary>
    public TimeSpan NextRenewalDelay { get { lock (control) return retryFailures > 0 ? FailureDelay(retryFailures) : RenewalDelay(); } }
    public HostProjection Native { get { lock (control) { Alive(); return native.Project(); } } }
    public BetaPublicView Public { get { lock (control) return new(bootstrap, announcements, tutorial, tutorialFallback, serviceStatus, statusStale, publicError, Volatile.Read(ref publicBusy) > 0); } }
    /// <summary>
    /// Snapshot taken under the lock. Remaining time is server expiry minus server time at
    /// observation minus local elapsed time, so the local wall clock never enters. Example:
    /// ExpiresAt 1,000,000, ServerTime 913,600, observed 3,600 s ago gives 82,800 s, shown as
    /// ceiling(0.958) = 1 day. A banned entitlement reports its frozen seconds instead.
    /// </summary>
    public BetaAccountView Account { get { lock (control) {
        bool passwordSession = LoggedIn;
        bool betaBound = defaultAccountAuthentication is not null || accountAuthentication is not null || betaProfile is not null;
        long remaining = entitlement?.Status == "BANNED" ? entitlement.FrozenSeconds ?? 0 :
            Math.Max(0, (entitlement?.ExpiresAt ?? 0) - (entitlement?.ServerTime ?? 0) - (long)clock.GetElapsedTime(observedAt).TotalSeconds);
        string text = !passwordSession ? "未登录" :
            entitlement?.Status == "BANNED" ? "账号已封禁 · 剩余时间冻结" :
            remaining == 0 ? "会员已到期" : $"剩余 {Math.Ceiling(remaining / 86400d):0} 天";
        // Reminder window is the smaller of three days (259200 s) and the server's lead time, and
        // applies only while active time remains.
        bool risk = passwordSession && entitlement?.Status == "ACTIVE" && remaining > 0 && remaining <= Math.Min(259200, entitlement.ExpiryReminderLeadSeconds);
        // Once any account authentication is bound, the entitlement text is not used; without a
        // profile yet, an unavailable notice or the logged-out text is shown.
        if (betaBound && betaProfile is null) { text = passwordSession ? "内测截止日暂不可用" : "未登录"; }
        if (betaProfile is { } profile)
        {
            // Same aging as the entitlement; a profile without a cutoff counts as 0 remaining.
            remaining = profile.BetaCutoffUnix is null ? 0 : Math.Max(0, profile.BetaCutoffUnix.Value - profile.ServerTime - (long)clock.GetElapsedTime(profileObservedAt).TotalSeconds);
            text = profile.Status == "BANNED" ? "账号已封禁" : profile.CutoffLabel;
            risk = passwordSession && profile.Status == "ACTIVE" && profile.BetaCutoffUnix is not null && remaining > 0 && remaining <= 259200;
        }
        // Bound accounts report 0 days and take their expiry from the profile cutoff. Their risk
        // flag is false until a profile arrives. The expired flag is set by an EXPIRED status or
        // by a cutoff that has been reached.
        return new(passwordSession, user?.Id ?? restoredUserId, betaBound ? 0 : (long)Math.Ceiling(remaining / 86400d),
            betaProfile is not null ? betaProfile.BetaCutoffUnix : entitlement?.ExpiresAt,
            betaBound && betaProfile is null ? false : risk, text, passwordSession && !betaBound, false, "联系客服注销",
            Volatile.Read(ref busy) > 0, error, Volatile.Read(ref loginBusy) > 0, Volatile.Read(ref leaseBusy) > 0,
            betaProfile, revocationCode,
            betaProfile is { Status: "EXPIRED" } || betaProfile is { BetaCutoffUnix: not null } && remaining == 0, betaBound);
    } } }

    private void Alive() => ObjectDisposedException.ThrowIf(disposed, this);
    /// <summary>
    /// Pairs the entitlement with the timestamp the Account view ages it by.
    /// </summary>
    private void Observe(EntitlementDto value) { entitlement = value; observedAt = clock.GetTimestamp(); }
    private void ObserveProfile(BetaAccountProfile value)
    {
        betaProfile = value;
        profileObservedAt = clock.GetTimestamp();
        // An expired or banned profile revokes native authorization at once while the session
        // itself stays logged in.
        if (value.Status is "EXPIRED" or "BANNED") { native.Revoke(); }
    }
    /// <summary>
    /// Bumping generation drops in-flight results, and cancelling binding stops the Renew loop and
    /// linked requests. Binding is not replaced here; login or restore creates a new one.
    /// forget=false keeps the stored session so it can be restored on the next start.
    /// </summary>
    private void Clear(bool forget = true)
    {
        generation++; revocationCode = null; token = null; user = null; restoredUserId = null; entitlement = null; betaProfile = null;
        accountAuthentication = null; sessionExpires = 0; lastRedeemedDays = null; binding.Cancel(); native.Revoke(); networkFailure = false; retryFailures = 0; originalCredential = false;
        if (forget) { store?.Clear(); }
    }
    /// <summary>
    /// Throws without an identity. In LoginCoreAsync restoredUserId is set just before this call,
    /// so an id is present there. The origin is stored so RestoreSessionAsync can reject sessions
    /// from another server.
    /// </summary>
    private void Save() { if (store is not null && token is not null) { store.Save(new(configuration.Api.Origin.AbsoluteUri, user?.Id ?? restoredUserId ?? throw new InvalidOperationException("Beta identity"), token, sessionExpires)); } }

    /// <summary>
    /// A bootstrap failure skips everything after it and sets a generic message. Announcement and
    /// tutorial failures are caught one by one and do not stop the later steps, so a later message
    /// overwrites an earlier one. Only caller cancellation propagates.
    /// </summary>
    public async Task RefreshPublicAsync(CancellationToken ct = default)
    {
        Alive(); Interlocked.Increment(ref publicBusy);
        try
        {
            FeatureBootstrapDto boot = await api.BootstrapAsync(ct).ConfigureAwait(false);
            // A higher minimum build flags the update and revokes native authorization at once.
            lock (control) { Alive(); bootstrap = boot; updateRequired = boot.MinClientBuild > configuration.ClientBuild; publicError = null; if (updateRequired) { native.Revoke(); } }
            try
            {
                var ann = await api.AnnouncementsAsync(ct).ConfigureAwait(false);
                lock (control) { Alive(); announcements = ann; }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { lock (control) { publicError = "公告暂不可用"; } }
            try
            {
                var tut = await api.TutorialAsync(ct).ConfigureAwait(false);
                // Accepted only as plain text that suits this build and whose UTF-8 body hashes to
                // the descriptor's Sha256; anything else falls back to the built-in text.
                if (tut.Descriptor.Format != "text/plain" || tut.Descriptor.MinClientBuild > configuration.ClientBuild
                    || DeviceProof.Hash(Encoding.UTF8.GetBytes(tut.Body)) != tut.Descriptor.Sha256)
                { throw new FormatException("Tutorial validation"); }
                lock (control) { Alive(); tutorial = tut.Body; tutorialFallback = false; }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                lock (control) { tutorial = DefaultTutorial; tutorialFallback = true; publicError = "教程暂不可用，使用内置教程"; }
            }
            // Runs last; it handles its own errors, so only cancellation can escape it.
            await RefreshServiceStatusAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { lock (control) { publicError = "服务信息暂不可用，请重试"; } }
        finally { Interlocked.Decrement(ref publicBusy); }
    }

    /// <summary>
    /// On failure the previous serviceStatus is kept and only marked stale.
    /// </summary>
    public async Task RefreshServiceStatusAsync(CancellationToken ct = default)
    {
        try { var value = await statusClient.ReadAsync(ct).ConfigureAwait(false); lock (control) { Alive(); serviceStatus = value; statusStale = false; } }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { lock (control) { statusStale = true; publicError = "服务公告暂不可用"; } }
    }

    /// <summary>
    /// Common result of both login paths: an invitation fills User and Entitlement, an account
    /// login fills Profile and Authentication.
    /// </summary>
    private sealed record LoginBinding(
        string Token, long Expires, long UserId, UserDto? User = null,
        EntitlementDto? Entitlement = null, BetaAccountProfile? Profile = null,
        IBetaAccountAuthentication? Authentication = null);

    public async Task LoginAsync(string invitation, CancellationToken ct = default)
        => await LoginCoreAsync(async cancel =>
        {
            SessionResultDto result = await api.RedeemInvitationAsync(invitation, native.Device, cancel).ConfigureAwait(false);
            return new LoginBinding(result.SessionToken, result.SessionExpiresAt, result.User.Id, result.User, result.Entitlement);
        }, ct).ConfigureAwait(false);

    internal Task AuthenticateAsync(
        IBetaAccountAuthentication authentication, BetaAccountRequest request, CancellationToken ct = default)
    {
        // Only BetaAccountsClient is checked for a matching API authority; other implementations
        // pass through.
        if (authentication is BetaAccountsClient client && client.ApiAuthority != configuration.ApiAuthority)
        {
            throw new BetaAccountException("内测账号服务与音频服务配置不一致，请联系测试负责人", false);
        }

        return LoginCoreAsync(async cancel =>
        {
            BetaAccountLoginResult value = await authentication.AuthenticateAsync(request, native.Device, cancel).ConfigureAwait(false);
            return new LoginBinding(value.SessionToken, value.SessionExpiresAt, value.Profile.UserId,
                Profile: value.Profile, Authentication: authentication);
        }, ct);
    }

    /// <summary>
    /// Clears the old session, authenticates under a fresh generation, binds native and saves, then
    /// requests the first lease and starts renewal.
    /// </summary>
    private async Task LoginCoreAsync(Func<CancellationToken, Task<LoginBinding>> authenticate, CancellationToken ct)
    {
        if (!VersionAllowed) { throw new InvalidOperationException("请先获取服务信息并更新到最低版本"); }
        // Awaits the old renewal task and the server logout of the old token, so the new login
        // starts from an empty state.
        await LogoutAsync().ConfigureAwait(false);
        long expected;
        CancellationToken lifetime;
        lock (control)
        {
            // A login, logout or dispose that runs after this point bumps generation or cancels
            // lifetime, and this login then gives up.
            Alive(); binding.Cancel(); binding.Dispose(); binding = new(); expected = ++generation;
            lifetime = binding.Token; error = null;
        }
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime);
        await requests.WaitAsync(linked.Token).ConfigureAwait(false);
        Interlocked.Increment(ref loginBusy);
        try
        {
            LoginBinding result = await authenticate(linked.Token).ConfigureAwait(false);
            lock (control)
            {
                Alive();
                // Superseded: the finally block releases the slot and the method returns without
                // starting a lease or renewal.
                if (expected != generation) { return; }
                // The checked cast throws OverflowException for a negative id, which the catch
                // turns into an error message.
                native.Bind(checked((ulong)result.UserId), result.Token);
                token = result.Token; sessionExpires = result.Expires; user = result.User;
                restoredUserId = result.UserId;
                accountAuthentication = result.Authentication;
                if (result.Entitlement is not null) { Observe(result.Entitlement); }
                if (result.Profile is not null) { ObserveProfile(result.Profile); }
                Save();
            }
        }
        catch (Exception ex)
        {
            lock (control)
            {
                if (expected == generation)
                {
                    // A server version rejection sets the update flag instead of an error message.
                    if (ex is BetaAccountException { Status: HttpStatusCode.Forbidden, Code: "CLIENT_UNSUPPORTED" })
                    {
                        updateRequired = true;
                        native.Revoke();
                        error = null;
                    }
                    else
                    {
                        error = BetaAccountFailure.Message(ex);
                    }
                }
            }
            throw;
        }
        finally
        {
            // Released before the lease call because RefreshLeaseCoreAsync waits on the same
            // semaphore.
            Interlocked.Decrement(ref loginBusy); requests.Release();
        }
        // Network failures are swallowed while not cancelled, so the login still succeeds and
        // renewal retries; other lease failures reach the caller. The finally block starts renewal
        // only if the session survived, which a 401 or 403 Clear prevents.
        try { await RefreshLeaseCoreAsync(false, linked.Token).ConfigureAwait(false); }
        catch (Exception ex) when (IsNetwork(ex) && !linked.IsCancellationRequested) { return; }
        finally
        {
            lock (control)
            {
                if (expected == generation && LoggedIn)
                {
                    renewal = Task.Run(() => Renew(expected, lifetime));
                }
            }
        }
    }

    /// <summary>
    /// Restores a stored session, binds native with it before the server confirms it, then reads
    /// the account and a lease and starts renewal.
    /// </summary>
    public async Task RestoreSessionAsync(CancellationToken ct = default)
    {
        if (store is null) { return; }
        SavedBetaSession? saved;
        // A store that cannot be read shows a vault error and leaves the session logged out.
        try { saved = store.Load(); } catch (Exception) { lock (control) { error = "设备保险库不可用"; } return; }
        if (saved is null) { return; }
        if (!string.Equals(saved.Origin, configuration.Api.Origin.AbsoluteUri, StringComparison.OrdinalIgnoreCase)) { return; }
        long expected;
        lock (control)
        {
            // A session that is already active is never overwritten by the stored one.
            if (LoggedIn) { return; }
            expected = ++generation; binding.Cancel(); binding.Dispose(); binding = new(); token = saved.SessionToken; sessionExpires = saved.SessionExpiresAt;
            user = null; restoredUserId = saved.UserId; entitlement = null; observedAt = clock.GetTimestamp(); error = null;
            native.Bind(checked((ulong)saved.UserId), saved.SessionToken);
        }
        try
        {
            // Account-service network failures are ignored so the lease is still tried; other
            // failures go to the catches below.
            try { await RefreshAccountAsync(ct).ConfigureAwait(false); } catch (BetaAccountException e) when (e.NetworkFailure) { }
            await RefreshLeaseAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (IsNetwork(e))
        {
            lock (control)
            {
                // Marks the network failure only if the restored session was not cleared by the
                // failure.
                if (!disposed && LoggedIn)
                {
                    networkFailure = true;
                    error = null;
                }
            }
        }
        catch (Exception) { } // the lease or the account read has recorded the failure in the view; the start goes on
        lock (control)
        {
            // Renewal starts even after a failed refresh, as long as the restored session is still
            // current and logged in.
            if (!disposed && expected == generation && LoggedIn)
            {
                CancellationToken lifetime = binding.Token;
                renewal = Task.Run(() => Renew(expected, lifetime));
            }
        }
    }

    /// <summary>
    /// Counts transport errors, any cancellation, account-service network failures and 5xx public
    /// API responses. Callers that must tell cancellation apart check their tokens first.
    /// </summary>
    private static bool IsNetwork(Exception e) => e is HttpRequestException or IOException or TimeoutException or OperationCanceledException
        || e is BetaAccountException a && a.NetworkFailure
        || e is PublicApiException b && (int)b.Status is >= 500 and <= 599;

    /// <summary>
    /// Foreground refresh counts as busy and wakes the Renew loop when done.
    /// </summary>
    public Task RefreshLeaseAsync(CancellationToken ct = default) => RefreshLeaseCoreAsync(true, ct);

    /// <summary>
    /// Challenge and response: native.Begin yields a nonce and request id, the nonce is sent
    /// base64url-encoded with the build, release id and known announcement version, and the
    /// returned credential goes back to native.Accept under that request id, where any nonzero
    /// result means rejection.
    /// </summary>
    private async Task RefreshLeaseCoreAsync(bool foreground, CancellationToken ct)
    {
        await requests.WaitAsync(ct).ConfigureAwait(false);
        Interlocked.Increment(ref leaseBusy); if (foreground) { Interlocked.Increment(ref busy); }
        LeaseChallenge? pending = null;
        long expected = 0;
        CancellationTokenSource? linked = null;
        try
        {
            string bearer;
            long known;
            lock (control)
            {
                Alive();
                if (!LoggedIn)
                {
                    // An expired token clears the session and the store before reporting that
                    // login is needed.
                    if (token is not null) { Clear(); }
                    throw new InvalidOperationException("请先登录");
                }
                if (UpdateRequired) { native.Revoke(); throw new InvalidOperationException("请更新到服务器要求的最低版本"); }
                expected = generation; bearer = token!; known = announcements?.Version ?? 0;
                // Linked to binding so a Clear during the request cancels it.
                linked = CancellationTokenSource.CreateLinkedTokenSource(ct, binding.Token);
                pending = native.Begin();
            }
            var lease = await api.LeaseAsync(bearer, DeviceProof.Base64Url(pending.Value.Nonce),
                configuration.ClientBuild, configuration.ReleaseId, known, linked.Token).ConfigureAwait(false);
            lock (control)
            {
                Alive();
                // Superseded sessions drop the lease silently.
                if (expected != generation) { return; }
                linked.Token.ThrowIfCancellationRequested();
                if (native.Accept(pending.Value.RequestId, lease.Credential) != 0) { throw new InvalidOperationException("A1 rejected credential"); }
                // Records whether native now reports the Original authorization state, shown
                // through OriginalCredentialAccepted.
                originalCredential = native.Project().Authorization == HostState.Original;
                Observe(lease.Entitlement); error = null; networkFailure = false; retryFailures = 0;
            }
        }
        catch (Exception e)
        {
            lock (control)
            {
                // State changes only if a challenge was started for the current session; earlier
                // failures such as not logged in or update required just propagate.
                if (!disposed && expected == generation && pending is { } challenge)
                {
                    // Cancellation by the caller or by a session clear leaves the state as it is.
                    if (linked?.IsCancellationRequested == true) { return; }
                    // Drives the FailureDelay backoff; Clear resets it for session-ending errors.
                    retryFailures++;
                    if (e is PublicApiException { Status: HttpStatusCode.Forbidden, Error.Code: "CLIENT_UNSUPPORTED" })
                    {
                        updateRequired = true;
                        native.Revoke();
                        error = null;
                        networkFailure = false;
                    }
                    else if (e is PublicApiException { Status: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } api)
                    {
                        native.Failure(challenge.RequestId, true);
                        // Clear runs before error and revocationCode are set, because it nulls
                        // them.
                        Clear();
                        error = SessionFailure(api);
                        revocationCode = api.Error.Code;
                    }
                    else if (IsNetwork(e)) { networkFailure = true; error = null; }
                    else
                    {
                        native.Failure(challenge.RequestId, false);
                        networkFailure = false;
                        error = "凭证核验未通过，请刷新连接";
                    }
                }
            }
            throw;
        }
        finally
        {
            linked?.Dispose();
            // At most one wake is queued, since renewalWake has maximum count 1 and releasing it
            // when full would throw.
            Interlocked.Decrement(ref leaseBusy); if (foreground) { Interlocked.Decrement(ref busy); if (renewalWake.CurrentCount == 0) { renewalWake.Release(); } } requests.Release();
        }
    }

    /// <summary>
    /// Waits on the delay or a wake. A wake only recomputes the delay, a timer fires a lease
    /// refresh, a pending update polls every 60 s, and failures back off through NextRenewalDelay.
    /// It exits when lifetime is cancelled or generation changes.
    /// </summary>
    private async Task Renew(long expected, CancellationToken lifetime)
    {
        TimeSpan delay = NextRenewalDelay;
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
                Task timer = Task.Delay(delay, clock, wait.Token);
                Task wake = renewalWake.WaitAsync(wait.Token);
                Task completed = await Task.WhenAny(timer, wake).ConfigureAwait(false);
                // Rethrows a cancellation from lifetime, which exits through the catch below.
                await completed.ConfigureAwait(false);
                // Cancels the losing wait so a pending WaitAsync cannot take a later wake meant
                // for the next round.
                wait.Cancel();
                if (completed == wake)
                {
                    delay = NextRenewalDelay;
                    continue;
                }
                lock (control) { if (disposed || expected != generation) { break; } }
                if (UpdateRequired)
                {
                    delay = TimeSpan.FromSeconds(60);
                    continue;
                }
                await RefreshLeaseCoreAsync(false, lifetime).ConfigureAwait(false);
                delay = RenewalDelay();
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch (Exception) { delay = NextRenewalDelay; }
        }
    }

    /// <summary>
    /// A bound account authentication, or else the default one, reads the profile; without either,
    /// the feature API's MeAsync refreshes user and entitlement.
    /// </summary>
    public async Task RefreshAccountAsync(CancellationToken ct = default)
        => await SessionCall(async (bearer, expected, cancel) =>
        {
            IBetaAccountAuthentication? authentication;
            lock (control) { authentication = accountAuthentication ?? defaultAccountAuthentication; }
            if (authentication is not null)
            {
                BetaAccountProfile profile = await authentication.ReadProfileAsync(bearer, cancel).ConfigureAwait(false);
                lock (control)
                {
                    if (expected == generation)
                    {
                        // A profile for another user throws; SessionCall records the message
                        // without ending the session, because this is not a 401 or 403.
                        if (profile.UserId != (user?.Id ?? restoredUserId)) { throw new BetaAccountException("账号信息未通过核验，请重新登录", false); }
                        ObserveProfile(profile);
                    }
                }
                return;
            }
            UserDto value = await api.MeAsync(bearer, cancel).ConfigureAwait(false);
            lock (control) { if (expected == generation) { user = value; Observe(value.Entitlement); } }
        }, ct).ConfigureAwait(false);

    internal Task ChangePasswordAsync(BetaPasswordChangeRequest request, CancellationToken ct = default)
        => SessionCall(async (bearer, expected, cancel) =>
        {
            IBetaAccountAuthentication? authentication;
            lock (control) { authentication = accountAuthentication ?? defaultAccountAuthentication; }
            if (authentication is null)
            {
                throw new BetaAccountException("修改密码接口尚未接入，请联系测试负责人", false);
            }
            await authentication.ChangePasswordAsync(bearer, request, cancel).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Known session-ending codes get their specific message via BetaAccountException.FromCode; any
    /// other code gets the generic one.
    /// </summary>
    private static string SessionFailure(PublicApiException error)
        => error.Error.Code is "SESSION_REPLACED" or "FORCED_LOGOUT" or "PASSWORD_RESET" or "PASSWORD_CHANGED"
            ? BetaAccountException.FromCode(error.Error.Code, error.Status, false).PublicMessage
            : "登录已失效，请重新登录";

    public async Task RedeemAsync(string code, string idempotencyKey, CancellationToken ct = default)
    {
        // Cleared first so the view never shows days from an earlier redemption.
        lock (control) { lastRedeemedDays = null; }
        await SessionCall(async (bearer, expected, cancel) =>
        {
            RedemptionDto value = await api.RedeemCodeAsync(bearer, code, idempotencyKey, cancel).ConfigureAwait(false);
            lock (control)
            {
                if (expected == generation)
                {
                    Observe(value.Entitlement);
                    lastRedeemedDays = value.GrantedDays;
                }
            }
        }, ct).ConfigureAwait(false);
        // Foreground lease refresh carries the new entitlement to native; it is skipped if the
        // redemption threw.
        await RefreshLeaseAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared wrapper for token-based calls: waits for the slot, requires login, captures the
    /// token, generation and lifetime, and links cancellation to the session.
    /// </summary>
    private async Task SessionCall(Func<string, long, CancellationToken, Task> action, CancellationToken ct)
    {
        await requests.WaitAsync(ct).ConfigureAwait(false); Interlocked.Increment(ref busy);
        long expected = 0;
        try
        {
            string bearer; CancellationToken lifetime;
            lock (control)
            {
                Alive(); if (!LoggedIn) { throw new InvalidOperationException("请先登录"); }
                bearer = token!; expected = generation; lifetime = binding.Token; error = null;
            }
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime);
            await action(bearer, expected, linked.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            lock (control)
            {
                // expected stays 0 when the call fails before the capture, so the check passes
                // only while generation is still 0.
                if (expected == generation)
                {
                    if (ex is BetaAccountException { Status: HttpStatusCode.Forbidden, Code: "CLIENT_UNSUPPORTED" }
                        or PublicApiException { Status: HttpStatusCode.Forbidden, Error.Code: "CLIENT_UNSUPPORTED" })
                    {
                        updateRequired = true;
                        native.Revoke();
                        error = null;
                        networkFailure = false;
                    }
                    else
                    {
                        error = ex is PublicApiException { Status: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } api
                            ? SessionFailure(api) : BetaAccountFailure.Message(ex);
                        if (ex is PublicApiException { Status: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }
                            or BetaAccountException { Status: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                        {
                            // A 401 or 403 from either client ends the session, and the code is
                            // recorded after Clear.
                            Clear();
                            revocationCode = ex is PublicApiException api2 ? api2.Error.Code : ((BetaAccountException)ex).Code;
                        }
                    }
                }
            }
            throw;
        }
        finally { Interlocked.Decrement(ref busy); requests.Release(); }
    }

    /// <summary>
    /// Clears locally first, which cancels renewal and linked requests and clears the store, then
    /// awaits renewal and takes the slot so the server logout does not overlap other calls. Server
    /// logout errors other than caller cancellation are ignored.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        string? old; Task? active;
        lock (control) { Alive(); old = token; active = renewal; renewal = null; Clear(); error = null; }
        if (active is not null) { await active.ConfigureAwait(false); }
        await requests.WaitAsync(ct).ConfigureAwait(false);
        try { if (old is not null) { try { await api.LogoutAsync(old, ct).ConfigureAwait(false); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception) { } } }
        finally { requests.Release(); }
    }

    /// <summary>
    /// Keeps the stored session via Clear(false), waits for renewal and any in-flight request, then
    /// marks the session disposed and disposes the clients and semaphores.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) { return; }
        Task? active; lock (control) { active = renewal; renewal = null; Clear(false); }
        if (active is not null) { await active.ConfigureAwait(false); }
        // Waiting for and releasing the slot means any running request has finished before the
        // semaphores are disposed.
        await requests.WaitAsync().ConfigureAwait(false); requests.Release();
        lock (control) { disposed = true; binding.Dispose(); }
        api.Dispose(); statusClient.Dispose(); requests.Dispose(); renewalWake.Dispose();
    }
}
