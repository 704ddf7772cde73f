/*
 * Holds one account session against a configured server. Login or Restore obtains tokens and a
 * session id, Heartbeat turns server times into a short local lease that decides whether
 * enhancement is allowed, and every server call passes through Send. An epoch counter, raised by
 * LogoutLocal and Dispose, tags each request and each lease so results from an older session are
 * discarded. Send also logs out locally when the server reports the session invalid, and
 * heartbeats are serialized by a one-slot semaphore.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Calmenex;

/// <summary>
/// 官方账号通道（独立于原声调用）。
/// </summary>
internal sealed class CommerceClient : IDisposable
{
    private readonly HttpClient http;
    private readonly TimeProvider clock;
    private readonly ICredentialStore storage;
    private string access, refresh, session;
    private Uri origin = new("http://localhost:48080/");
    /// <summary>
    /// This is a clock.GetTimestamp value taken just after the last heartbeat, and RemainingSeconds
    /// measures elapsed time from it.
    /// </summary>
    private long receivedAt;
    private long epoch;
    private double allowedSeconds;
    private bool enhancing;
    private readonly SemaphoreSlim heartbeats = new(1, 1);
    /// <summary>
    /// The four lease values are published together as one immutable record through Volatile, so
    /// CanEnhance reads a consistent snapshot from any thread.
    /// </summary>
    private Lease leaseState = new(0, 0, false, 0);
    public string Phone { get; private set; } = "";
    public bool LoggedIn => !string.IsNullOrEmpty(access) && !string.IsNullOrEmpty(session);
    public long ExpiresAt { get; private set; }
    public long ServerTime { get; private set; }
    public string LastNotice { get; private set; }

    public bool CanEnhance
    {
        get
        {
            // Example: a lease of 120 seconds received 30 seconds ago gives 30 < 120, which is
            // true. After LogoutLocal the epoch no longer matches, so this is false without the
            // record being touched.
            var lease = Volatile.Read(ref leaseState);
            return lease.Enabled && lease.Epoch == Volatile.Read(ref epoch) &&
                clock.GetElapsedTime(lease.Received).TotalSeconds < lease.Seconds;
        }
    }
    /// <summary>
    /// Example: ExpiresAt 10000, ServerTime 9000 and 100 seconds since the heartbeat give 1000 -
    /// 100 = 900, and the result is clamped at 0.
    /// </summary>
    public long RemainingSeconds =>
        Math.Max(0, ExpiresAt - ServerTime - (long)clock.GetElapsedTime(receivedAt).TotalSeconds);

    sealed record Lease(long Received, double Seconds, bool Enabled, long Epoch);

    public CommerceClient(HttpClient http = null, TimeProvider clock = null, ICredentialStore storage = null)
    {
        // The default client follows no redirects, keeps no cookies and times out after 8 seconds,
        // so a timeout surfaces as TaskCanceledException.
        this.http = http ?? new HttpClient(new HttpClientHandler
        { AllowAutoRedirect = false, UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(8) };
        this.clock = clock ?? TimeProvider.System;
        // When storage is null, every storage?. call is skipped and credentials are never
        // persisted.
        this.storage = storage;
    }

    public void Configure(string server)
    {
        var next = new Uri(server.TrimEnd('/') + "/");
        if (next.Scheme != Uri.UriSchemeHttps &&
            !(next.Scheme == Uri.UriSchemeHttp && next.IsLoopback))
            throw new InvalidOperationException("局域网账号连接需要 HTTPS 地址；HTTP 仅用于 localhost 本机调试。");
        if (!string.IsNullOrEmpty(next.UserInfo) || !string.IsNullOrEmpty(next.Query) || !string.IsNullOrEmpty(next.Fragment))
            throw new InvalidOperationException("服务器地址不能包含账号、查询参数或片段。");
        if (origin != next)
        {
            // Credentials belong to the old server, so switching origin clears them, including the
            // stored copy.
            if (access != null || refresh != null || session != null) LogoutLocal();
            origin = next;
        }
    }

    /// <summary>
    /// HTTP/JSON 层只校验 code == 0 与响应形状；
    /// 业务字段（授权时间、额度等）由调用方解读。
    /// </summary>
    async Task<JsonElement> Send(HttpMethod method, string path, object body = null, bool authenticated = true)
    {
        // The epoch is captured before the first await and compared after the response and again
        // after parsing the body.
        var expected = epoch;
        using var request = new HttpRequestMessage(method, new Uri(origin, "app-api/tingsu/" + path));
        request.Headers.Add("tenant-id", "1");
        // 仅鉴权请求携带访问牌；公开请求绝不外泄。
        if (authenticated && access != null) request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", access);
        // 鉴权请求携带会话号，服务端据此核验“顶号”。
        if (authenticated && session != null) request.Headers.Add("X-Tingsu-Session", session);
        if (body != null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request);
        if (expected != epoch)
            // 请求飞行中登录状态已变，结果作废，
            // 绝不可把上一会话的结果交给下一会话。
            throw new OperationCanceledException("登录状态已改变。");
        if (authenticated && (response.StatusCode == HttpStatusCode.Unauthorized ||
            response.StatusCode == HttpStatusCode.Forbidden))
        {
            LastNotice = "登录已失效或账号受限，已切回原声。";
            LogoutLocal();
            throw new InvalidOperationException(LastNotice);
        }
        // The body is parsed even on failure statuses, so a non-JSON reply throws JsonException to
        // the caller.
        using var text = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
        if (expected != epoch)
            throw new OperationCanceledException("登录状态已改变。");
        // A missing or non-integer code becomes -1 and is treated as failure.
        var code = text.RootElement.TryGetProperty("code", out var rawCode) && rawCode.TryGetInt32(out var value)
            ? value : -1;
        if (!response.IsSuccessStatusCode || code != 0)
        {
            var msg = text.RootElement.TryGetProperty("msg", out var rawMessage) ? rawMessage.GetString() : "请求失败";
            // Only authenticated calls log out here, so a failed login or register just throws its
            // message.
            if (authenticated && (code == 401 || code == 403 ||
                msg == "SESSION_REPLACED_OR_EXPIRED" || msg == "BANNED" || msg == "REFRESH_TOKEN_INVALID"))
            {
                LastNotice = msg == "SESSION_REPLACED_OR_EXPIRED"
                    ? "账号已在其他设备登录，请重新登录；当前继续传原声。"
                    : "登录已失效或账号受限，当前继续传原声。";
                LogoutLocal();
            }
            throw new InvalidOperationException(msg ?? "请求失败");
        }
        // Clone is required because the JsonDocument is disposed when this method returns.
        return text.RootElement.GetProperty("data").Clone();
    }

    void Identity(JsonElement identity)
    {
        access = identity.GetProperty("accessToken").GetString();
        // A reply without refreshToken sets refresh to null, and then SaveCredentials writes
        // nothing and Refresh does nothing.
        refresh = identity.TryGetProperty("refreshToken", out var next) ? next.GetString() : null;
    }

    void SaveCredentials()
    {
        if (LoggedIn && refresh != null)
            // 账号与刷新令牌只交给凭据存储，不进配置。
            storage?.Save(new SavedCredential(origin.AbsoluteUri, Phone, refresh, session));
    }

    /// <summary>冷启动：存的是信物，有效与否只能问服务端。</summary>
    public async Task<bool> Restore()
    {
        var saved = storage?.Load();
        if (saved == null || saved.Origin != origin.AbsoluteUri) return false;
        var expected = epoch;
        // Access stays null here, so LoggedIn is false and Send carries the session header without
        // a bearer token until Identity succeeds.
        refresh = saved.RefreshToken;
        session = saved.Session;
        Phone = saved.Phone;
        try
        {
            // 携带会话号：服务端明示失效（未登录/已顶替/封禁）时由 Send 清除信物。
            var data = await Send(HttpMethod.Post, "auth/refresh", new { refreshToken = refresh }, true);
            // 还原期间若已登出，不可复活旧会话。
            if (expected != epoch) return false;
            // Any logout during the await, including one done inside Send, raises the epoch and is
            // caught by the first handler, which leaves the new state alone.
            Identity(data);
            SaveCredentials();
            // A failed heartbeat also ends in the catch-all handler, which drops the access token
            // but keeps the stored credential.
            await Heartbeat(false);
            return LoggedIn;
        }
        catch when (expected != epoch)
        {
            // 已登出、另起登录或已被 Send 判为失效：不动新会话。
            return false;
        }
        catch (HttpRequestException)
        {
            // 网络不可达 ≠ 令牌失效：信物保留，下次再试；原声路径不受影响。
            access = null;
            enhancing = false;
            return false;
        }
        catch (TaskCanceledException) // 含超时
        {
            // 与不可达同理：超时不销毁信物。
            access = null;
            enhancing = false;
            return false;
        }
        catch
        {
            // 5xx、非 JSON 应答、心跳失败等未明示失效：与不可达同理，信物保留。
            access = null;
            enhancing = false;
            return false;
        }
    }

    /// <summary>
    /// Register is sent without tokens, and the returned data is discarded.
    /// </summary>
    public async Task Register(string phone, string password, string invitation) =>
        await Send(HttpMethod.Post, "auth/phone/register",
            new { phone, password, invitation }, false);

    public async Task Login(string phone, string password)
    {
        // Logging out first raises the epoch, so in-flight replies from a previous session are
        // discarded, and the stored credential is cleared.
        LogoutLocal();
        LastNotice = null;
        var data = await Send(HttpMethod.Post, "auth/phone/login", new { phone, password }, false);
        Identity(data.GetProperty("identity"));
        session = data.GetProperty("session").GetString();
        Phone = phone;
        SaveCredentials();
        await Heartbeat(false);
    }

    public async Task Heartbeat(bool processing, bool waitForTurn = false)
    {
        // Without waitForTurn, a heartbeat already in progress makes this call return at once
        // instead of queueing.
        if (waitForTurn) await heartbeats.WaitAsync();
        else if (!await heartbeats.WaitAsync(0)) return;
        try
        {
            if (!LoggedIn)
            {
                enhancing = false;
                return;
            }
            // 发送前即起算，请求往返时间从租期中扣除，
            // 绝不会“答得慢反多用几分钟”。
            var started = clock.GetTimestamp();
            var data = await Send(HttpMethod.Post, "heartbeat",
                new { processing, clientNonce = Guid.NewGuid() }, true);
            var expiresAt = data.GetProperty("expiresAt").GetInt64();
            var leaseUntil = data.GetProperty("leaseUntil").GetInt64();
            var serverTime = data.GetProperty("serverTime").GetInt64();
            var action = data.GetProperty("action").GetString();
            if (action != "ENHANCE" && action != "ORIGINAL")
                throw new InvalidOperationException("未知授权状态。");
            ExpiresAt = expiresAt;
            ServerTime = serverTime;
            // Example: leaseUntil - serverTime = 600, expiresAt - serverTime = 200 and a 2-second
            // round trip give min(300, 200) - 2 = 198 seconds.
            allowedSeconds = Math.Max(0, Math.Min(300, Math.Min(leaseUntil - serverTime,
                expiresAt - serverTime)) - clock.GetElapsedTime(started).TotalSeconds);
            receivedAt = clock.GetTimestamp();
            enhancing = action == "ENHANCE";
            Volatile.Write(ref leaseState, new Lease(receivedAt, allowedSeconds, enhancing, epoch));
            // LastNotice is not cleared when ENHANCE returns.
            if (!enhancing) LastNotice = "会员已到期或账号受限，当前继续传原声。";
        }
        finally
        {
            // The release sits in finally, so a throwing Send still frees the slot for the next
            // heartbeat.
            heartbeats.Release();
        }
    }

    public async Task Refresh()
    {
        if (!LoggedIn || refresh == null) return;
        Identity(await Send(HttpMethod.Post, "auth/refresh", new { refreshToken = refresh }, authenticated: true));
        SaveCredentials();
    }

    public Task<JsonElement> Orders() => Send(HttpMethod.Get, "orders");
    public Task<JsonElement> Profile() => Send(HttpMethod.Get, "auth/phone/profile");
    public Task<JsonElement> CreateOrder(string plan) => Send(HttpMethod.Post, "orders", new { plan = plan });

    public Task<JsonElement> Checkout(string id) =>
        Send(HttpMethod.Post, "orders/" + Uri.EscapeDataString(id) + "/checkout");
    public Task<JsonElement> Query(string id) => Send(HttpMethod.Get, "orders/" + Uri.EscapeDataString(id));

    public async Task Logout()
    {
        // Send builds its request with the current tokens before its first await, so the DELETE
        // carries them even though LogoutLocal runs next. The raised epoch then makes the reply
        // throw OperationCanceledException, which is swallowed, while network errors still
        // propagate.
        var revoke = LoggedIn ? Send(HttpMethod.Delete, "session") : null;
        LogoutLocal();
        if (revoke != null)
            try { await revoke; } catch (OperationCanceledException) { }
    }

    public void LogoutLocal()
    {
        // leaseState is left as is, because the epoch change alone makes CanEnhance false.
        Interlocked.Increment(ref epoch);
        access = refresh = session = null;
        enhancing = false;
        allowedSeconds = 0;
        Phone = "";
        ExpiresAt = ServerTime = 0;
        storage?.Clear();
    }

    /// <summary>
    /// Unlike LogoutLocal, Dispose keeps the stored credential so Restore can resume later. It
    /// disposes the HttpClient even when the caller passed one in.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Increment(ref epoch);
        access = refresh = session = null;
        enhancing = false;
        allowedSeconds = 0;
        http.Dispose();
    }
}
