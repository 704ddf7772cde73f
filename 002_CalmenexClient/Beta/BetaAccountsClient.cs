/*
 * Sends signed JSON requests to the beta account service for login or registration, profile reads
 * and password changes. Each public method passes its body, path and optional session token to
 * SendAsync. SendAsync serializes the body and builds a device proof over method, path, payload,
 * token hash, device id, time and a fresh nonce. The signer signs its SHA-256 digest, and the
 * time, nonce and signature travel as headers. Error bodies become BetaAccountException through
 * FromCode, and success bodies are deserialized strictly. The class owns one HttpClient, released
 * in Dispose.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calmenex.PublicApi;

namespace Calmenex.Beta;

/// <summary>内测账号服务：登录/注册、读取资料、修改密码；请求按 D2 设备证明签名。</summary>
internal sealed class BetaAccountsClient : IBetaAccountAuthentication, IDisposable
{
    internal const string LoginPath = "/beta/v1/auth/login", RegisterPath = "/beta/v1/auth/register", ProfilePath = "/beta/v1/account", PasswordPath = "/beta/v1/account/password";
    /// <summary>
    /// Web defaults give camelCase names. Disallow turns any unexpected response member into a
    /// JsonException. WhenWritingNull drops null members from request bodies, so a login without an
    /// invitation sends no invitation member.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectNullableAnnotations = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private sealed record LoginDto(string SessionToken, long SessionExpiresAt, BetaAccountProfile Profile);
    private readonly IBetaAccountProofSigner signer;
    private readonly ApiConfiguration api;
    /// <summary>
    /// Redirects and cookies are off, requests time out after 15 seconds, and buffering a response
    /// body larger than 65536 bytes fails.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 65536 };

    public string ApiAuthority => api.Authority;

    public BetaAccountsClient(ApiConfiguration api, IBetaAccountProofSigner signer)
    {
        this.api = api; this.signer = signer;
    }

    public async Task<BetaAccountLoginResult> AuthenticateAsync(BetaAccountRequest request, FeatureDevice device, CancellationToken ct = default)
    {
        var body = new { device = new { device.DeviceId, device.PublicKeySpki, device.DeviceFingerprint }, account = request.Account, password = request.Password, invitation = request.Invitation };
        // The Register flag picks the path. There is no session token yet, and passwordChange is
        // false, so ACCOUNT_UNAVAILABLE maps by status.
        var value = await SendAsync<LoginDto>("POST", request.Register ? RegisterPath : LoginPath, body, null, false, ct).ConfigureAwait(false);
        // The new session token must pass DeviceProof.Nonce; a token in a form it rejects throws
        // FormatException before a result is built.
        DeviceProof.Nonce(value!.SessionToken);
        return new(value.SessionToken, value.SessionExpiresAt, value.Profile);
    }

    public async Task<BetaAccountProfile> ReadProfileAsync(string sessionToken, CancellationToken ct = default)
        => (await SendAsync<BetaAccountProfile>("GET", ProfilePath, null, sessionToken, false, ct).ConfigureAwait(false))!;

    /// <summary>
    /// Passes passwordChange true, so ACCOUNT_UNAVAILABLE maps to the old-password field. The
    /// deserialized result is discarded.
    /// </summary>
    public Task ChangePasswordAsync(string sessionToken, BetaPasswordChangeRequest request, CancellationToken ct = default)
        => SendAsync<object>("POST", PasswordPath, new { oldPassword = request.OldPassword, newPassword = request.NewPassword }, sessionToken, true, ct);

    private async Task<T?> SendAsync<T>(string method, string path, object? body, string? token, bool passwordChange, CancellationToken ct)
    {
        // Without a body, an empty payload is signed and no content is attached.
        var payload = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body, Json);
        var nonce = DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32));
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Without a session the token slot of the proof is "-". With one, only the hash of the
        // token's ASCII bytes is signed; the raw token goes in X-Evp-Session.
        var proof = DeviceProof.Build(api, method, path, payload, token is null ? "-" : DeviceProof.Hash(Encoding.ASCII.GetBytes(token)), signer.Device.DeviceId, time, nonce);
        var signature = await signer.SignDigestAsync(api, SHA256.HashData(proof), ct).ConfigureAwait(false);
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(api.Origin, path));
        if (token is not null) request.Headers.Add("X-Evp-Session", token);
        if (body is not null) { request.Content = new ByteArrayContent(payload); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
        request.Headers.Add("X-Evp-Time", time.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-Evp-Nonce", nonce);
        request.Headers.Add("X-Evp-Signature", DeviceProof.Base64Url(signature));
        HttpResponseMessage response; byte[] bytes;
        // Transport failures, and HttpClient's own timeout (a TaskCanceledException while ct is
        // not cancelled), become a network-failure BetaAccountException. Cancellation through ct
        // propagates as it is.
        try { response = await http.SendAsync(request, ct).ConfigureAwait(false); bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or IOException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        { throw new BetaAccountException("无法连接内测账号服务，请检查网络后重试", true); }
        using (response)
        {
            // MediaType excludes parameters, so "application/json; charset=utf-8" still counts as
            // JSON.
            var json = response.Content.Headers.ContentType?.MediaType == "application/json";
            if (!response.IsSuccessStatusCode)
            {
                // A non-JSON error body keeps its status, so a 5xx still sets NetworkFailure.
                if (!json) throw new BetaAccountException("内测账号服务暂不可用，请稍后重试", BetaInputField.Form, null, response.StatusCode);
                using var document = Contract.Parse(bytes);
                // The error body is checked against the ErrorDto schema, and its code is mapped
                // with the current status and passwordChange flag.
                throw BetaAccountException.FromCode(BetaFeatureContract.Error(document.RootElement, Contract.Schema("ErrorDto")).Code, response.StatusCode, passwordChange);
            }
            // A 204 returns default before the content-type check, since it carries no body.
            if (response.StatusCode == HttpStatusCode.NoContent) return default;
            if (!json) throw new InvalidDataException("Beta account response envelope");
            return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Beta account response");
        }
    }

    public void Dispose() => http.Dispose();
}
