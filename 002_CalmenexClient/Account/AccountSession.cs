/*
 * Keeps a member's login state and wraps the public API calls behind the account pages. It never
 * grants audio permission: `GrantsAudio` is always false. `LoginAsync` stores the session token,
 * its expiry, the user, the trial and an entitlement snapshot, then binds the native audio
 * authority. Every authenticated request goes through `Call`, which attaches the token and wipes
 * all login state on HTTP 401. A generation counter is bumped by each login and by `Forget`, so
 * results arriving after a logout or a newer login are dropped. Remaining time is the server
 * snapshot minus a local monotonic clock, so it keeps counting down between refreshes.
 */
using Calmenex.PublicApi;

namespace Calmenex.Account;

/// <summary>无 Entitlement 授权入口的会员/账号会话。账号不授予音频权限。</summary>
public sealed class AccountSession : IDisposable
{
    /// <summary>
    /// Shown until a server tutorial passes validation, and restored whenever `LoadTutorialAsync`
    /// fails.
    /// </summary>
    public const string BuiltInTutorial = "① 在三角洲里：设置 → 声音 → 输出设备 → 选 calmenex（游戏里选这个）（没有这一项时，选名字里带 VB-Audio 的那一项（不要选 16 Ch））。不要修改 Windows 默认设备。\n② 在 calmenex 设置中选择你的耳机；请勿将虚拟线选为耳机。\n③ 连接后按需要开启音效。获得有效原生许可后启用；许可失效时保持原声。\n④ 无声时检查游戏输出、耳机连接与系统音量；需要帮助请联系 QQ 群 123456789。\n⑤ 退出或卸载前，把游戏输出改回你的耳机。";

    private readonly PublicApiClient api;
    /// <summary>
    /// When false, `Call` throws before any network request, so every API method fails;
    /// `LoginAsync` still works because it uses the delegate directly.
    /// </summary>
    private readonly bool available;
    /// <summary>
    /// When null, `CanLogin` is false and `LoginAsync` throws.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<SessionResultDto>>? login;
    /// <summary>
    /// Disposed last in `Dispose`, after the API client.
    /// </summary>
    private readonly IDisposable? owner;
    public NativeAudioAuthority? AudioAuthority { get; init; }
    public bool InvitationOnly { get; init; }

    /// <summary>
    /// Null means logged out; `Credentials` and `LoggedIn` both depend on it.
    /// </summary>
    private string? token;
    private long sessionExpires;     // X7：SessionResultDto.SessionExpiresAt（Unix 秒）。
    /// <summary>
    /// Incremented by `LoginAsync` and `Forget`. Async methods capture it before awaiting and
    /// discard results if it has changed meanwhile.
    /// </summary>
    private long generation;

    public UserDto? User { get; private set; }
    public TrialDto? Trial { get; private set; }
    public bool CanLogin => login is not null;
    /// <summary>
    /// Turns false once the Unix-second expiry passes, even though the token is kept; authenticated
    /// calls then throw in `Credentials`.
    /// </summary>
    public bool LoggedIn => token is not null
        && sessionExpires > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Constant: the account session never grants audio by itself.
    /// </summary>
    public bool GrantsAudio => false;

    private EntitlementDto? entitlement;
    /// <summary>
    /// Reset by every `SetEntitlement`, so elapsed time restarts from the newest snapshot.
    /// </summary>
    private long observedAt;   // Stopwatch.GetTimestamp：本地账户剩余时间每次从 UI 快照计算。

    public AnnouncementsDto? Announcements { get; private set; }
    public PlansDto? Plans { get; private set; }
    public string TutorialBody { get; private set; } = BuiltInTutorial;
    public bool TutorialIsFallback { get; private set; } = true;

    public AccountSession(PublicApiClient api, Func<string, CancellationToken, Task<SessionResultDto>>? login = null, IDisposable? owner = null, bool available = true)
    { this.available = available; this.api = api; this.login = login; this.owner = owner; }

    /// <summary>权益快照同时记录单调钟；剩余时间、冻结与试期提醒只使用本地 UI 快照，永不影响音频会话。</summary>
    private void SetEntitlement(EntitlementDto value)
    {
        entitlement = value; observedAt = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    /// <summary>剩余秒数：服务器快照减耗于本进程单调钟；封禁时剩余时间冻结而非删除（X12）。</summary>
    public long RemainingSeconds => entitlement?.Status == "BANNED"
        ? (entitlement.FrozenSeconds ?? 0)
        : Math.Max(0, (entitlement?.ExpiresAt ?? 0) - (entitlement?.ServerTime ?? 0)
                      - (long)System.Diagnostics.Stopwatch.GetElapsedTime(observedAt).TotalSeconds);

    /// <summary>
    /// Rounds up. Example: ExpiresAt − ServerTime = 100,000 s with 10,000 s elapsed leaves 90,000
    /// s, and 90,000 / 86,400 ≈ 1.04 gives 2 days; 0 s gives 0.
    /// </summary>
    public long RemainingDays => (long)Math.Ceiling(RemainingSeconds / 86400.0);

    /// <summary>X13：剩余 ≤ 3 天（且不超过提醒提前量）时提醒；到期等同没有 Entitlement。</summary>
    public bool ExpiryReminder => LoggedIn && entitlement?.Status == "ACTIVE" && RemainingSeconds > 0
        && RemainingSeconds <= Math.Min(3 * 86400, entitlement.ExpiryReminderLeadSeconds);

    /// <summary>
    /// The ban check comes before remaining time, so a frozen balance reads as frozen rather than
    /// as days left.
    /// </summary>
    public string MembershipText => !LoggedIn ? "未登录"
        : entitlement?.Status == "BANNED" ? "账号已封禁 · 剩余时间冻结"
        : RemainingSeconds > 0 ? $"剩余 {RemainingDays} 天" : "会员已到期";

    /// <summary>
    /// Shows "—" when there is no entitlement or no expiry; otherwise converts the Unix seconds to
    /// local time.
    /// </summary>
    public string ExpiryText => entitlement?.ExpiresAt is { } t
        ? DateTimeOffset.FromUnixTimeSeconds(t).ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—";

    public async Task LoginAsync(string code, CancellationToken ct = default)
    {
        if (login is null) throw new InvalidOperationException("登录接口尚未开放");
        // Bumping first invalidates pending refresh or redeem results and any earlier login still
        // in flight; the old audio binding is cleared before the new login completes.
        var mine = ++generation; AudioAuthority?.ClearSession();
        var session = await login(code, ct);
        if (mine != generation) return;  // 登录者已退出/过期。
        // `SetEntitlement` also restarts the monotonic clock, so the remaining time is measured
        // from this response.
        token = session.SessionToken; sessionExpires = session.SessionExpiresAt; User = session.User; Trial = session.Trial; SetEntitlement(session.Entitlement);
        // A negative user id makes the checked cast throw `OverflowException` after login state
        // has already been stored.
        AudioAuthority?.BindSession(checked((ulong)session.User.Id), session.SessionToken);
    }

    /// <summary>需认证操作取的是 SessionToken。</summary>
    private RequestCredentials Credentials() => LoggedIn ? new(token!, null) : throw new InvalidOperationException("请先登录");

    private async Task<TResponse> Call<TRequest, TResponse>(Operation<TRequest, TResponse> op, TRequest body, bool auth = false,
        string? id = null, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default)
    {
        // Fails fast when the service is marked unavailable, before credentials are read.
        if (!available) throw new InvalidOperationException("服务接入准备中");
        try
        {
            // `Credentials` runs before anything is sent, so an authenticated call while logged
            // out throws `InvalidOperationException` locally.
            var request = await api.PrepareAsync(op, body, auth ? Credentials() : null, id, query, ct).ConfigureAwait(false);
            return await api.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (PublicApiException ex) when (ex.Status == System.Net.HttpStatusCode.Unauthorized)
        { Forget(); throw; }   // 会话失效清登录态。
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Captured without incrementing, so a concurrent login or logout wins and this result is
        // discarded.
        var mine = generation;
        var me = await Call(Operations.PublicApigetV1Me, null, auth: true, ct: ct);
        if (mine != generation) return;
        User = me; SetEntitlement(me.Entitlement);
    }

    /// <summary>
    /// Caches `Plans` only on success; a failure leaves the previous value in place.
    /// </summary>
    public async Task<PlansDto> LoadPlansAsync(CancellationToken ct = default)
        => Plans = await Call(Operations.PublicApigetV1Plans, null, ct: ct);

    public async Task<AnnouncementsDto> LoadAnnouncementsAsync(CancellationToken ct = default)
        => Announcements = await Call(Operations.PublicApigetV1Announcements, null, ct: ct);

    /// <summary>离线或协议不符时使用内置正文。</summary>
    public async Task LoadTutorialAsync(CancellationToken ct = default)
    {
        try
        {
            var tutorial = await Call(Operations.PublicApigetV1TutorialsCurrent, null, ct: ct);
            // The tutorial is accepted only if it is plain text, its `MinClientBuild` is at most
            // 1, and the UTF-8 body hashes to the descriptor's `Sha256`; anything else throws into
            // the fallback below.
            if (tutorial.Descriptor.Format != "text/plain" || tutorial.Descriptor.MinClientBuild > 1
                || DeviceProof.Hash(System.Text.Encoding.UTF8.GetBytes(tutorial.Body)) != tutorial.Descriptor.Sha256)
                throw new FormatException("教程校验失败");
            // A cancellation the caller requested is rethrown below; any other exception,
            // including network errors, restores the built-in text.
            TutorialBody = tutorial.Body; TutorialIsFallback = false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { TutorialBody = BuiltInTutorial; TutorialIsFallback = true; }
    }

    /// <summary>
    /// The cursor query parameter is sent only when a cursor is given; null requests the first
    /// page.
    /// </summary>
    public Task<OrdersDto> OrdersAsync(string? cursor = null, CancellationToken ct = default)
        => Call(Operations.PublicApigetV1Orders, null, auth: true, query: cursor is null ? null : new Dictionary<string, string>
        { ["cursor"] = cursor }, ct: ct);

    /// <summary>X15：订单用套餐 Id 与 Revision 一起提交，两者都来自服务器 Plan。</summary>
    public Task<OrderDto> CreateOrderAsync(PlanDto plan, string channel, string idempotencyKey, CancellationToken ct = default)
        => Call(Operations.PublicApipostV1Orders, new PublicApipostV1OrdersRequestDto { PlanId = plan.Id, Revision = plan.Revision, Channel = channel,
            IdempotencyKey = idempotencyKey }, auth: true, ct: ct);

    /// <summary>
    /// These order endpoints all require login and pass the order id through the path id rather
    /// than the body.
    /// </summary>
    public Task<CheckoutDto> CheckoutAsync(string id, CancellationToken ct = default)
        => Call(Operations.PublicApipostV1OrdersIdCheckout, new PublicApipostV1OrdersIdCheckoutRequestDto(), auth: true, id: id, ct: ct);

    public Task<OrderDto> GetOrderAsync(string id, CancellationToken ct = default)
        => Call(Operations.PublicApigetV1OrdersId, null, auth: true, id: id, ct: ct);

    public Task<OrderSyncDto> SyncOrderAsync(string id, CancellationToken ct = default)
        => Call(Operations.PublicApipostV1OrdersIdSync, new PublicApipostV1OrdersIdSyncRequestDto(), auth: true, id: id, ct: ct);

    public Task<OrderDto> CloseOrderAsync(string id, CancellationToken ct = default)
        => Call(Operations.PublicApipostV1OrdersIdClose, new PublicApipostV1OrdersIdCloseRequestDto(), auth: true, id: id, ct: ct);

    public async Task<RedemptionDto> RedeemAsync(string code, string key, CancellationToken ct = default)
    {
        var mine = generation;
        var value = await Call(Operations.PublicApipostV1Redemptions, new PublicApipostV1RedemptionsRequestDto { Code = code, IdempotencyKey = key }, auth: true, ct: ct);
        // The redemption result is returned either way, but its entitlement is applied only if no
        // login or logout happened during the call.
        if (mine == generation) SetEntitlement(value.Entitlement);
        return value;
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The server logout is sent only while logged in; `Forget` runs even if that call throws,
        // so local state is always cleared.
        try { if (LoggedIn) await Call(Operations.PublicApipostV1AuthLogout, new PublicApipostV1AuthLogoutRequestDto(), auth: true, ct: ct); }
        finally { Forget(); }
    }

    /// <summary>
    /// Plans, announcements and the tutorial survive; only user-specific state and the audio
    /// binding are dropped.
    /// </summary>
    private void Forget() { generation++; AudioAuthority?.ClearSession(); token = null; User = null; Trial = null; entitlement = null; }

    /// <summary>失败文案表：按 ErrorCode 给用户中文原因，绝不伪装可用。</summary>
    public static string Failure(Exception e) => e switch
    {
        PublicApiException { Error.Code: "PAYMENT_CHANNEL_UNAVAILABLE" } => "支付宝沙箱尚未配置，请联系测试负责人",
        PublicApiException { Error.Code: "SESSION_INVALID" } => "登录已失效，请重新登录",
        PublicApiException { Error.Code: "CODE_UNAVAILABLE" } => "兑换码无效、已使用或已过期",
        PublicApiException { Error.Code: "BATCH_ALREADY_USED" } => "你已兑换过这一批次",
        PublicApiException { Error.Code: "RATE_LIMITED" } => "操作过于频繁，请稍后重试",
        PublicApiException pe => "服务暂不可用：" + pe.Error.Code,
        FormatException or System.Text.Json.JsonException => "服务返回格式与协议不符，请联系客服",
        OperationCanceledException => "请求超时，请重试",
        _ => "连接失败，请稍后重试"
    };

    public void Dispose()
    {
        // Clears login state and the audio binding before disposing the authority, the API client
        // and finally the owner.
        Forget(); AudioAuthority?.Dispose(); api.Dispose(); owner?.Dispose();
    }
}
