// Stands in for the beta account endpoints (/beta/v1/auth/login, /beta/v1/auth/register, /beta/v1/account,
// /beta/v1/account/password, and /v1/auth/logout for its own sessions) of the product's API server: accounts in
// memory, the invitation code a test sets, the beta error codes; every request's D2 device proof is checked against
// the device key of the request or session.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calmenex.PublicApi;

namespace Calmenex.Stubs;

internal sealed class BetaAccountsStandIn
{
    sealed class Account(long id, string name, string password) { public long Id = id; public string Name = name; public string Password = password; }
    sealed class Session(Account account, string deviceId, byte[] publicKey) { public Account Account = account; public string DeviceId = deviceId; public byte[] PublicKey = publicKey; public long Expires = Now + 30 * 86400; public string? Revoked; }
    readonly object gate = new();
    readonly Dictionary<string, Account> accounts = new(StringComparer.Ordinal);
    readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);
    readonly HashSet<string> nonces = new(StringComparer.Ordinal);
    long nextUser = 1000;

    /// <summary>The one invitation code a test hands out; used up by a registration.</summary>
    public string? Invitation { get; set; }
    public long? BetaCutoffUnix { get; set; }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public async Task<bool> TryHandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        if (request.Url!.AbsolutePath is not ("/beta/v1/auth/login" or "/beta/v1/auth/register" or "/beta/v1/account" or "/beta/v1/account/password")
            && !(request.Url.AbsolutePath == "/v1/auth/logout" && Owns(request.Headers["X-Evp-Session"]))) return false;
        using var buffer = new MemoryStream();
        await request.InputStream.CopyToAsync(buffer);
        int status; object? answer;
        try { lock (gate) { (status, answer) = buffer.Length > 65536 ? Error(400, "INVALID_REQUEST") : Route(request, buffer.ToArray()); } }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { (status, answer) = Error(400, "INVALID_REQUEST"); }
        context.Response.StatusCode = status;
        if (answer is not null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(answer, answer.GetType(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
        }
        context.Response.Close();
        return true;
    }

    static (int, object?) Error(int status, string code) => (status, new { code, requestId = Guid.NewGuid().ToString("D"), serverTime = Now });

    (int, object?) Route(HttpListenerRequest request, byte[] body)
    {
        switch (request.HttpMethod, request.Url!.AbsolutePath)
        {
            case ("POST", "/beta/v1/auth/login" or "/beta/v1/auth/register"):
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement; var device = root.GetProperty("device");
                if (!Proof(request, body, device, out var deviceId, out var spki)) return Error(401, "SIGNATURE_INVALID");
                var name = root.GetProperty("account").GetString()!; var password = root.GetProperty("password").GetString()!;
                if (name.Length is 0 or > 24 || password.Length is 0 or > 64) return Error(400, "INVALID_REQUEST");
                if (request.Url.AbsolutePath == "/beta/v1/auth/register")
                {
                    if (Invitation is null || root.GetProperty("invitation").GetString() != Invitation) return Error(403, "INVITATION_INVALID");
                    if (accounts.ContainsKey(name)) return Error(409, "ACCOUNT_UNAVAILABLE");
                    accounts[name] = new(++nextUser, name, password); Invitation = null;
                }
                if (!accounts.TryGetValue(name, out var account) || account.Password != password) return Error(401, "ACCOUNT_UNAVAILABLE");
                foreach (var other in sessions.Values.Where(s => s.Account == account && s.Revoked is null)) other.Revoked = "SESSION_REPLACED";
                var token = DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32));
                var session = sessions[token] = new(account, deviceId, spki);
                return (200, new { sessionToken = token, sessionExpiresAt = session.Expires, profile = Profile(account) });
            }
            case ("GET", "/beta/v1/account") or ("POST", "/beta/v1/account/password") or ("POST", "/v1/auth/logout"):
            {
                if (Refuse(request, body, out var session) is { } refused) return refused;
                if (request.Url.AbsolutePath == "/v1/auth/logout") { sessions.Remove(request.Headers["X-Evp-Session"]!); return (204, null); }
                if (request.HttpMethod == "GET") return (200, Profile(session.Account));
                using var document = JsonDocument.Parse(body);
                var next = document.RootElement.GetProperty("newPassword").GetString()!;
                if (document.RootElement.GetProperty("oldPassword").GetString() != session.Account.Password) return Error(400, "ACCOUNT_UNAVAILABLE");
                if (next.Length is 0 or > 64) return Error(400, "INVALID_REQUEST");
                session.Account.Password = next;
                foreach (var other in sessions.Values.Where(s => s != session && s.Account == session.Account && s.Revoked is null)) other.Revoked = "PASSWORD_CHANGED";
                return (204, null);
            }
        }
        return Error(404, "NOT_FOUND");
    }

    bool Owns(string? token) { lock (gate) return token is not null && sessions.ContainsKey(token); }

    /// <summary>The checks of a signed session request: an unknown or ended session, a bad signature, a replaced one.</summary>
    (int, object?)? Refuse(HttpListenerRequest request, byte[] body, out Session session)
    {
        var token = request.Headers["X-Evp-Session"];
        if (token is null || !sessions.TryGetValue(token, out session!) || session.Expires <= Now) { session = null!; return Error(401, "SESSION_INVALID"); }
        if (!Proof(request, body, DeviceProof.Hash(Encoding.ASCII.GetBytes(token)), session.DeviceId, session.PublicKey)) return Error(401, "SIGNATURE_INVALID");
        return session.Revoked is { } code ? Error(401, code) : null;
    }

    /// <summary>The same checks for a request the server's own routes take, such as the licence lease.</summary>
    internal (int, object?)? Refuse(HttpListenerRequest request, byte[] body) { lock (gate) return Refuse(request, body, out _); }

    object Profile(Account account) => new { userId = account.Id, account = account.Name, betaCutoffUnix = BetaCutoffUnix, serverTime = Now, status = BetaCutoffUnix <= Now ? "EXPIRED" : "ACTIVE" };

    /// <summary>A request before any session: the device key in its body must hash to its id and sign the request.</summary>
    internal bool Proof(HttpListenerRequest request, byte[] body, JsonElement device, out string deviceId, out byte[] spki)
    {
        deviceId = device.GetProperty("deviceId").GetString()!; spki = Convert.FromBase64String(device.GetProperty("publicKeySpki").GetString()!);
        return DeviceProof.Hash(spki) == deviceId && Proof(request, body, "-", deviceId, spki);
    }

    /// <summary>Checks the D2 proof headers: fresh time, unused nonce, P-256 signature of the device key.</summary>
    internal bool Proof(HttpListenerRequest request, byte[] body, string tokenHash, string deviceId, byte[] publicKey)
    {
        try
        {
            var nonce = request.Headers["X-Evp-Nonce"] ?? ""; var time = long.Parse(request.Headers["X-Evp-Time"] ?? "0", CultureInfo.InvariantCulture);
            var signature = request.Headers["X-Evp-Signature"] ?? "";
            if (Math.Abs(Now - time) > 300 || !nonces.Add(nonce)) return false;
            var proof = DeviceProof.Build(new("sandbox", request.Url!.Authority), request.HttpMethod, request.RawUrl!, body, tokenHash, deviceId, time, nonce);
            using var key = ECDsa.Create(); key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyHash(SHA256.HashData(proof), Convert.FromBase64String(signature.Replace('-', '+').Replace('_', '/') + new string('=', (4 - signature.Length % 4) % 4)), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException) { return false; }
    }
}
