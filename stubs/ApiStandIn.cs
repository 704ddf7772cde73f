// Stands in for the product's API server (beta-api / api.game-service.example) on this machine, at the sandbox
// authority ApiConfiguration approves (localhost:48082). State lives in memory; signed requests are checked against
// the device key the session was opened with; request bodies are checked against the shipped contracts. The licence
// lease always refuses, after the checks every signed request gets. Orders stay unpaid until a test calls Pay(orderId).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Calmenex.PublicApi;

namespace Calmenex.Stubs;

internal sealed class ApiStandIn : IAsyncDisposable
{
    public const string Authority = "localhost:48082";
    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    static readonly JsonDocument FeatureContract = JsonDocument.Parse(typeof(PublicApiClient).Assembly.GetManifestResourceStream("Calmenex.PublicApi.FeatureContract")!);
    static JsonElement FeatureSchemas => FeatureContract.RootElement.GetProperty("components").GetProperty("schemas");
    readonly ApiConfiguration config = new("sandbox", Authority);
    readonly HttpListener listener = new();
    readonly Task loop;
    readonly object gate = new();
    readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);
    readonly Dictionary<string, Account> accounts = new(StringComparer.Ordinal);
    readonly List<PlanDto> plans = [];
    readonly List<AnnouncementDto> announcements = [];
    readonly Dictionary<string, Order> orders = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> checkouts = new(StringComparer.Ordinal);
    readonly Dictionary<string, (long Days, string Batch)> codes = new(StringComparer.Ordinal);
    readonly Dictionary<(long, string), RedemptionDto> redemptions = [];
    string tutorial = "", tutorialSha256 = DeviceProof.Hash([]);
    long nextUser, plansVersion = 1, announcementsVersion = 1, tutorialVersion = 1, statusRevision = 1;
    (string State, string Title, string Message) status = ("HEALTHY", "", "");

    sealed record Session(string DeviceId, byte[] PublicKey, Account Account, long Expires);
    sealed class Account(long id, string invitation) { public long Id = id; public string Invitation = invitation; public long? Expires; public HashSet<string> Batches = []; }
    sealed class Order(OrderDto value, Account owner, string key) { public OrderDto Value = value; public Account Owner = owner; public string Key = key; }

    public BetaAccountsStandIn Beta { get; } = new();
    public long MinClientBuild { get; set; } = 1;

    public ApiStandIn()
    {
        listener.Prefixes.Add("http://" + Authority + "/");
        listener.Start();
        loop = Task.Run(ServeAsync);
    }

    public PlanDto AddPlan(string name, long priceFen, long days)
    {
        lock (gate)
        {
            var plan = new PlanDto { Id = Guid.NewGuid().ToString("D"), Revision = 1, Name = name, PriceFen = priceFen, Days = days, Currency = "CNY" };
            plans.Add(plan); plansVersion++;
            return plan;
        }
    }

    public void Announce(string title, string body)
    {
        lock (gate) { announcements.Add(new() { Id = Guid.NewGuid().ToString("D"), Revision = 1, Title = title, Body = body, StartAt = Now, Priority = 0 }); announcementsVersion++; }
    }

    /// <summary>Publishes a tutorial; a given hash that is not the body's stands for a descriptor that does not match.</summary>
    public void PublishTutorial(string body, string? sha256 = null)
    {
        lock (gate) { tutorial = body; tutorialSha256 = sha256 ?? DeviceProof.Hash(Encoding.UTF8.GetBytes(body)); tutorialVersion++; }
    }

    public void SetStatus(string state, string title, string message) { lock (gate) { status = (state, title, message); statusRevision++; } }

    public void AddRedemptionCode(string code, long days, string batch) { lock (gate) codes[code] = (days, batch); }

    /// <summary>The operator ends every open session (a forced sign-out on the server side).</summary>
    public void EndSessions() { lock (gate) sessions.Clear(); }

    /// <summary>The test's own payment: the only way an order becomes paid.</summary>
    public void Pay(string orderId)
    {
        lock (gate)
        {
            var order = orders[orderId]; Expire(order);
            if (order.Value.Status != "PENDING") throw new InvalidOperationException("Order is " + order.Value.Status);
            order.Value = order.Value with { Status = "PAID", GrantStatus = "GRANTED", PaidAt = Now };
            Grant(order.Owner, order.Value.Days);
        }
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            if (await Beta.TryHandleAsync(context)) return;
            var request = context.Request;
            using var buffer = new MemoryStream();
            await request.InputStream.CopyToAsync(buffer);
            var body = buffer.ToArray();
            var (status, answer) = body.Length > 65536 ? Error(400, "INVALID_REQUEST") : Route(request, request.HttpMethod, request.Url!.AbsolutePath, body);
            context.Response.StatusCode = status;
            if (answer is string text) { await Send(context, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text)); return; }
            if (answer is not null) { await Send(context, "application/json", JsonSerializer.SerializeToUtf8Bytes(answer, answer.GetType(), Json)); return; }
            context.Response.Close();
        }
        catch (Exception) { try { context.Response.StatusCode = 500; context.Response.Close(); } catch (Exception) { } }
    }

    static async Task Send(HttpListenerContext context, string type, byte[] bytes)
    {
        context.Response.ContentType = type;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    static (int, object?) Error(int status, string code) => (status, new ErrorDto { Code = code, RequestId = Guid.NewGuid().ToString("D"), ServerTime = Now });

    (int, object?) Route(HttpListenerRequest request, string method, string path, byte[] body)
    {
        lock (gate)
        {
            var feature = request.Headers["X-Evp-Signature"] is not null && request.Headers["Authorization"] is null; // the EVP-L3 client signs every call
            switch (method, path)
            {
                case ("GET", "/service-status.json"):
                    return (200, new { schema = "EVP-STATUS1", revision = statusRevision, state = status.State, updatedAt = Now, title = status.Title, message = status.Message });
                case ("GET", "/v1/bootstrap"):
                    return (200, feature
                        ? new FeatureBootstrapDto { ServerTime = Now, WechatAvailable = false, Protocol = "EVP-L3", MinClientBuild = MinClientBuild, PlansVersion = plansVersion, AnnouncementsVersion = announcementsVersion, TutorialVersion = tutorialVersion, TutorialDescriptor = Descriptor() }
                        : new BootstrapDto { ServerTime = Now, WechatAvailable = false, Protocol = "EVP-L3", MinClientBuild = MinClientBuild, PlansVersion = plansVersion, AnnouncementsVersion = announcementsVersion, ResourceCatalogVersion = 0, TutorialVersion = tutorialVersion, TutorialDescriptor = Descriptor() });
                case ("GET", "/v1/announcements"):
                    return (200, new AnnouncementsDto { Version = announcementsVersion, Items = announcements.ToArray() });
                case ("GET", "/v1/tutorials/current"):
                    return (200, new TutorialDto { Descriptor = Descriptor(), Body = tutorial });
                case ("GET", "/v1/plans"):
                    return (200, new PlansDto { Version = plansVersion, Items = plans.ToArray(), PaymentChannels = ["ALIPAY_PAGE"] });
                case ("POST", "/beta/v1/auth/redeem"):
                    return Redeem(request, body);
                case ("POST", "/v1/license/lease"): // the licence stand-in never grants a lease; a body off its contract, then the session's checks refuse first
                    if (!Valid(body, feature ? FeatureSchemas.GetProperty("FeatureLeaseRequestDto") : RequestSchema(Contract.Operation(path, method)), feature ? FeatureSchemas : null)) return Error(400, "INVALID_REQUEST");
                    if (Token(request) is not { } bearer || !sessions.TryGetValue(bearer, out var member)) return Beta.Refuse(request, body) ?? Error(402, "ENTITLEMENT_REQUIRED");
                    if (member.Expires <= Now) return Error(401, "SESSION_INVALID");
                    return Beta.Proof(request, body, DeviceProof.Hash(Encoding.ASCII.GetBytes(bearer)), member.DeviceId, member.PublicKey)
                        ? Error(402, "ENTITLEMENT_REQUIRED") : Error(401, "SIGNATURE_INVALID");
            }
            if (method == "GET" && Regex.Match(path, "^/v1/payments/checkout/([A-Za-z0-9_-]{43})$") is { Success: true } pay)
                return checkouts.TryGetValue(pay.Groups[1].Value, out var paying)
                    ? (200, $"Sandbox checkout: {orders[paying].Value.Name}, {orders[paying].Value.PriceFen} fen, {orders[paying].Value.Status}. Payment happens only through the test's own call.")
                    : (404, "Unknown checkout");
            var template = Regex.Replace(path, "^/v1/orders/[0-9a-f-]{36}", "/v1/orders/{id}");
            JsonElement operation;
            try { operation = Contract.Operation(template, method); } catch (KeyNotFoundException) { return Error(404, "NOT_FOUND"); }
            if (operation.GetProperty("x-authorization-class").GetString() != "S") return Error(404, "NOT_FOUND");
            if (Verify(request, body, operation) is not { } session) return Error(401, "SESSION_INVALID");
            var user = session.Account;
            var id = template == path ? null : path.Split('/')[3];
            if (id is not null && (!orders.TryGetValue(id, out var owned) || owned.Owner != user)) return Error(404, "NOT_FOUND");
            switch (method, template)
            {
                case ("GET", "/v1/me"): return (200, User(user));
                case ("POST", "/v1/auth/logout"):
                    sessions.Remove(Token(request)!);
                    return (204, null);
                case ("POST", "/v1/redemptions"): return Redemption(user, body);
                case ("POST", "/v1/orders"): return CreateOrder(user, body);
                case ("GET", "/v1/orders"):
                    if (request.QueryString["cursor"] is not null) return Error(400, "INVALID_REQUEST"); // no cursor is ever issued
                    var mine = orders.Values.Where(o => o.Owner == user).Select(o => { Expire(o); return o.Value; }).OrderByDescending(o => o.CreatedAt).Take(50).ToArray();
                    return (200, new OrdersDto { Items = mine });
                case ("GET", "/v1/orders/{id}"): { var o = orders[id!]; Expire(o); return (200, o.Value); }
                case ("POST", "/v1/orders/{id}/checkout"):
                {
                    var o = orders[id!]; Expire(o);
                    if (o.Value.Status != "PENDING") return (200, new CheckoutDto { Status = o.Value.Status });
                    var token = checkouts.FirstOrDefault(c => c.Value == id).Key ?? DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32));
                    checkouts[token] = id!;
                    return (200, new CheckoutDto { Status = "READY", CheckoutKind = "REDIRECT", CheckoutUrl = $"http://{Authority}/v1/payments/checkout/{token}" });
                }
                case ("POST", "/v1/orders/{id}/sync"):
                { var o = orders[id!]; Expire(o); return (200, new OrderSyncDto { Order = o.Value, Source = "CHANNEL", RetryAfterSeconds = o.Value.Status == "PENDING" ? 5 : 0 }); }
                case ("POST", "/v1/orders/{id}/close"):
                {
                    var o = orders[id!]; Expire(o);
                    if (o.Value.Status == "PAID") return Error(409, "ORDER_PAID");
                    o.Value = o.Value with { Status = "CLOSED" };
                    return (200, o.Value);
                }
            }
            return Error(404, "NOT_FOUND");
        }
    }

    TutorialDescriptorDto Descriptor() => new() { Version = tutorialVersion, Format = "text/plain", Url = $"http://{Authority}/v1/tutorials/current", Sha256 = tutorialSha256, MinClientBuild = 1 };

    static EntitlementDto Entitlement(Account user) => new()
    {
        Status = user.Expires is not { } end ? "NONE" : end > Now ? "ACTIVE" : "EXPIRED",
        ExpiresAt = user.Expires, ServerTime = Now, ExpiryReminderLeadSeconds = 259200,
    };

    static UserDto User(Account user) => new() { Id = user.Id, InvitationCode = user.Invitation, Entitlement = Entitlement(user), Trial = new() { Eligible = false, Days = 0, Reason = "INVITATION_BETA" } };

    static void Grant(Account user, long days) => user.Expires = Math.Max(user.Expires ?? 0, Now) + days * 86400;

    static void Expire(Order order)
    {
        if (order.Value.Status == "PENDING" && order.Value.ExpiresAt <= Now) order.Value = order.Value with { Status = "CLOSED" };
    }

    static bool Valid(byte[] body, JsonElement schema, JsonElement? schemas = null)
    {
        try { using var document = Contract.Parse(body); Contract.Validate(document.RootElement, schema, schemas); return true; }
        catch (Exception e) when (e is FormatException or JsonException or DecoderFallbackException or KeyNotFoundException) { return false; }
    }

    static JsonElement RequestSchema(JsonElement operation) => operation.GetProperty("requestBody").GetProperty("content").GetProperty("application/json").GetProperty("schema");

    static string? Token(HttpListenerRequest request)
        => request.Headers["Authorization"] is { } bearer && bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? bearer[7..] : request.Headers["X-Evp-Session"];

    /// <summary>Checks the D2 proof of a request against the device key the session was opened with.</summary>
    Session? Verify(HttpListenerRequest request, byte[] body, JsonElement operation)
    {
        if (Token(request) is not { } token || !sessions.TryGetValue(token, out var session) || session.Expires <= Now) return null;
        if (operation.TryGetProperty("requestBody", out _) ? !Valid(body, RequestSchema(operation)) : body.Length != 0) return null;
        return Beta.Proof(request, body, DeviceProof.Hash(Encoding.ASCII.GetBytes(token)), session.DeviceId, session.PublicKey) ? session : null;
    }

    (int, object?) Redeem(HttpListenerRequest request, byte[] body)
    {
        if (!Valid(body, FeatureSchemas.GetProperty("FeatureRedeemRequestDto"), FeatureSchemas)) return Error(400, "INVALID_REQUEST");
        using var document = JsonDocument.Parse(body);
        var device = document.RootElement.GetProperty("device");
        if (!Beta.Proof(request, body, device, out var deviceId, out var spki)) return Error(401, "SIGNATURE_INVALID");
        var code = document.RootElement.GetProperty("code").GetString()!;
        if (Beta.Invitation is null || code != Beta.Invitation) return Error(403, "INVITATION_INVALID");
        if (!accounts.TryGetValue(deviceId, out var user)) accounts[deviceId] = user = new(++nextUser, code);
        var token = DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32));
        var session = new Session(deviceId, spki, user, Now + 30 * 86400);
        sessions[token] = session;
        var profile = User(user);
        return (200, new SessionResultDto { SessionToken = token, SessionExpiresAt = session.Expires, User = profile, Entitlement = profile.Entitlement, Trial = profile.Trial });
    }

    (int, object?) Redemption(Account user, byte[] body)
    {
        var request = JsonSerializer.Deserialize<PublicApipostV1RedemptionsRequestDto>(body)!;
        if (redemptions.TryGetValue((user.Id, request.IdempotencyKey), out var done)) return (200, done);
        if (!codes.Remove(request.Code, out var code)) return Error(409, "CODE_UNAVAILABLE");
        if (!user.Batches.Add(code.Batch)) { codes[request.Code] = code; return Error(409, "BATCH_ALREADY_USED"); }
        Grant(user, code.Days);
        return (200, redemptions[(user.Id, request.IdempotencyKey)] = new() { RedemptionId = Guid.NewGuid().ToString("D"), GrantedDays = code.Days, Entitlement = Entitlement(user) });
    }

    (int, object?) CreateOrder(Account user, byte[] body)
    {
        var request = JsonSerializer.Deserialize<PublicApipostV1OrdersRequestDto>(body)!;
        if (orders.Values.FirstOrDefault(o => o.Owner == user && o.Key == request.IdempotencyKey) is { } again) return (201, again.Value);
        if (plans.FirstOrDefault(p => p.Id == request.PlanId) is not { } plan) return Error(404, "NOT_FOUND");
        if (plan.Revision != request.Revision) return Error(409, "PLAN_CHANGED");
        var order = new OrderDto
        {
            Id = Guid.NewGuid().ToString("D"), PlanId = plan.Id, Revision = plan.Revision, Name = plan.Name, PriceFen = plan.PriceFen, Days = plan.Days,
            Currency = plan.Currency, Channel = request.Channel, Status = "PENDING", GrantStatus = "NONE", CreatedAt = Now, ExpiresAt = Now + 900,
        };
        orders[order.Id] = new(order, user, request.IdempotencyKey);
        return (201, order);
    }

    public async ValueTask DisposeAsync()
    {
        listener.Stop();
        listener.Close();
        await loop;
    }
}
