/*
 * Calls a signed JSON API and keeps a native device-backed audio lease alive. FeatureApiClient
 * routes every request through Send, which signs a proof built from the method, path, body, token
 * hash, device id, time and nonce. It then caps the response at 65536 bytes, checks it against
 * schemas from an embedded contract whose hash is verified when the class is first used, and
 * deserializes it strictly. NativeAudioAuthority lets one audio route be attached at a time and
 * runs a renewal task only while both a route and a session token are bound, while a 250 ms timer
 * copies the route's state into HasVerifiedLease. NativeBetaLogin performs the invitation exchange
 * directly with the native signer. NativeDeviceRequestSigner wraps a native device handle that
 * supplies the device id and public keys and signs 32-byte digests.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi;

/// <summary>
/// Every member is required, so deserialization in FeatureApiClient.Send fails when a field is
/// absent, and it also fails on extra fields because unmapped members are disallowed there.
/// </summary>
public sealed record FeatureBootstrapDto
{
    [JsonPropertyName("serverTime")] public required long ServerTime { get; init; }
    [JsonPropertyName("wechatAvailable")] public required bool WechatAvailable { get; init; }
    [JsonPropertyName("protocol")] public required string Protocol { get; init; }
    [JsonPropertyName("minClientBuild")] public required long MinClientBuild { get; init; }
    [JsonPropertyName("plansVersion")] public required long PlansVersion { get; init; }
    [JsonPropertyName("announcementsVersion")] public required long AnnouncementsVersion { get; init; }
    [JsonPropertyName("tutorialVersion")] public required long TutorialVersion { get; init; }
    [JsonPropertyName("tutorialDescriptor")] public required TutorialDescriptorDto TutorialDescriptor { get; init; }
}

public sealed class FeatureApiClient : IDisposable
{
    private readonly ApiConfiguration config;
    private readonly IDeviceRequestSigner signer;
    private readonly HttpClient http;
    private readonly TimeProvider clock;
    /// <summary>
    /// Initialized on first use of the class, so a missing or altered resource makes that first use
    /// throw a TypeInitializationException wrapping the InvalidDataException.
    /// </summary>
    private static readonly JsonDocument contract = LoadContract();
    /// <summary>
    /// Navigates the parsed contract on every access; a contract without components.schemas throws
    /// KeyNotFoundException here rather than at load.
    /// </summary>
    private static JsonElement Schemas => contract.RootElement.GetProperty("components").GetProperty("schemas");
    /// <summary>
    /// Compared as a string against DeviceProof.Hash of the resource bytes in LoadContract, so any
    /// change to the embedded contract also requires changing this value.
    /// </summary>
    public const string ContractSha256 = "117459ba25317b561313c9f5423cf4dcce6c88cea6d0a07286aa3a8f16d63df6";

    public FeatureApiClient(ApiConfiguration config, IDeviceRequestSigner signer, HttpMessageHandler? transport = null, TimeProvider? clock = null)
    {
        this.config = config; this.signer = signer; this.clock = clock ?? TimeProvider.System;
        // Redirects are off, so a 3xx status reaches Send as a non-success response instead of
        // being followed. A caller-supplied transport replaces this handler entirely, so these
        // settings then do not apply, and the HttpClient disposes that transport when the client
        // is disposed.
        http = new(transport ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromSeconds(15) };
    }

    private static JsonDocument LoadContract()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Calmenex.PublicApi.FeatureContract") ?? throw new InvalidDataException("V3 contract missing");
        // The whole resource is buffered so that exactly the bytes that were hashed are the ones
        // parsed.
        using var copy = new MemoryStream(); stream.CopyTo(copy);
        var bytes = copy.ToArray();
        if (DeviceProof.Hash(bytes) != ContractSha256) throw new InvalidDataException("V3 contract changed");
        return Contract.Parse(bytes);
    }

    private static void Validate(JsonElement value, JsonElement schema) => Contract.Validate(value, schema, Schemas, true, false);
    /// <summary>
    /// Send passes typeof(T).Name here, so each response DTO's class name must match a schema name
    /// in the contract, for example UserDto for MeAsync.
    /// </summary>
    private static void Schema(JsonElement value, string name) => Validate(value, Schemas.GetProperty(name));
    public Task<FeatureBootstrapDto> BootstrapAsync(CancellationToken ct = default) => Send<FeatureBootstrapDto>("GET", "/v1/bootstrap", null, null, ct);
    public Task<AnnouncementsDto> AnnouncementsAsync(CancellationToken ct = default) => Send<AnnouncementsDto>("GET", "/v1/announcements", null, null, ct);
    public Task<TutorialDto> TutorialAsync(CancellationToken ct = default) => Send<TutorialDto>("GET", "/v1/tutorials/current", null, null, ct);
    public Task<UserDto> MeAsync(string token, CancellationToken ct = default) => Send<UserDto>("GET", "/v1/me", null, token, ct);
    /// <summary>
    /// The camelCase policy leaves these names as written, so the wire body is
    /// {"code":…,"idempotencyKey":…}.
    /// </summary>
    public Task<RedemptionDto> RedeemCodeAsync(string token, string code, string idempotencyKey, CancellationToken ct = default) => Send<RedemptionDto>("POST", "/v1/redemptions", new { code, idempotencyKey }, token, ct);
    /// <summary>
    /// The empty anonymous object still counts as a body, so the request carries "{}" as JSON
    /// content and those bytes enter the signed proof; a 204 reply completes without parsing.
    /// </summary>
    public async Task LogoutAsync(string token, CancellationToken ct = default) => await Send<object>("POST", "/v1/auth/logout", new { }, token, ct).ConfigureAwait(false);
    /// <summary>
    /// The parameters are renamed to the wire fields clientBuild, releaseId and
    /// knownAnnouncementsVersion; the reply takes the separate lease path in Send instead of plain
    /// deserialization.
    /// </summary>
    public Task<FeatureLeaseDto> LeaseAsync(string token, string runtimeNonce, long build, string release, long announcements, CancellationToken ct = default) => Send<FeatureLeaseDto>("POST", "/v1/license/lease", new { runtimeNonce, clientBuild = build, releaseId = release, knownAnnouncementsVersion = announcements }, token, ct);

    public Task<SessionResultDto> RedeemInvitationAsync(string code, FeatureDevice device, CancellationToken ct = default)
    {
        // Runs DeviceProof.Nonce on the code before any device or network work, so whatever that
        // call throws stops the exchange early.
        DeviceProof.Nonce(code);
        // The device must be this signer's device, and its id must equal the hash of its decoded
        // public key; malformed base64 throws FormatException from Convert.
        if (device.DeviceId != signer.DeviceId || DeviceProof.Hash(Convert.FromBase64String(device.PublicKeySpki)) != device.DeviceId)
            throw new InvalidDataException("Device identity mismatch");
        // With the camelCase policy the nested object serializes as deviceId, publicKeySpki and
        // deviceFingerprint; no token is passed, so the proof uses "-" in the token slot.
        return Send<SessionResultDto>("POST", "/beta/v1/auth/redeem", new { device = new { device.DeviceId, device.PublicKeySpki, device.DeviceFingerprint }, code }, null, ct);
    }

    private async Task<T> Send<T>(string method, string path, object? body, string? token, CancellationToken ct)
    {
        // A null body yields an empty payload, which is still fed into the proof, so GET requests
        // are signed over zero body bytes.
        var payload = body is null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(body, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        var nonce = DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32));
        var time = clock.GetUtcNow().ToUnixTimeSeconds();
        // Only a hash of the session token enters the proof, and "-" stands in when there is no
        // token; the raw token travels only in the X-Evp-Session header.
        var proof = DeviceProof.Build(config, method, path, payload, token is null ? "-" : DeviceProof.Hash(Encoding.ASCII.GetBytes(token)), signer.DeviceId, time, nonce);
        // The signer receives the 32-byte SHA-256 of the proof, not the proof itself, which
        // matches the digest length that NativeDeviceRequestSigner requires.
        var signature = await signer.SignSha256Async(config, SHA256.HashData(proof), ct).ConfigureAwait(false);
        // Because every path starts with '/', Uri resolution replaces any path already on
        // config.Origin and keeps only its scheme, host and port.
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(config.Origin, path));
        if (token is not null) request.Headers.Add("X-Evp-Session", token);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        request.Headers.Add("X-Evp-Time", time.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-Evp-Nonce", nonce);
        request.Headers.Add("X-Evp-Signature", DeviceProof.Base64Url(signature));
        // Reading only headers first lets the declared length be checked before any body is
        // buffered.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NoContent) return default!;
        // A non-JSON error carries only its status; a JSON error continues on and is turned into a
        // PublicApiException after parsing.
        if (!response.IsSuccessStatusCode && response.Content.Headers.ContentType?.MediaType != "application/json") throw new HttpRequestException("Feature request rejected: " + (int)response.StatusCode);
        // The declared Content-Length is rejected early when above 65536, but it may be absent or
        // wrong, so the loop below enforces the same limit on the bytes actually read.
        if (response.Content.Headers.ContentType?.MediaType != "application/json" || response.Content.Headers.ContentLength is > 65536) throw new InvalidDataException("Feature response envelope");
        using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[4096]; int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0)
        {
            // Example: sixteen full 4096-byte reads reach exactly 65536 and pass; one more byte
            // makes the sum 65537 and throws.
            if (output.Length + read > 65536) throw new InvalidDataException("Feature response size");
            output.Write(buffer, 0, read);
        }
        using var document = Contract.Parse(output.ToArray());
        // The error body is interpreted through the ErrorDto schema; the status code and that
        // result travel together in the exception.
        if (!response.IsSuccessStatusCode) throw new PublicApiException(response.StatusCode, BetaFeatureContract.Error(document.RootElement, Schemas.GetProperty("ErrorDto")));
        // Lease responses skip the generic schema and deserialize steps and are built by
        // BetaFeatureContract.Lease against the FeatureLeaseDto schema.
        if (typeof(T) == typeof(FeatureLeaseDto)) return (T)(object)BetaFeatureContract.Lease(document.RootElement, Schemas.GetProperty("FeatureLeaseDto"), Schemas);
        Schema(document.RootElement, typeof(T).Name);
        // The buffered bytes are deserialized a second time after schema validation; extra members
        // and nulls in non-nullable members are both rejected, and a literal null result throws.
        return JsonSerializer.Deserialize<T>(output.ToArray(), new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, RespectNullableAnnotations = true }) ?? throw new InvalidDataException("Feature response");
    }

    public void Dispose() => http.Dispose();
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NativeAudioAuthority : IDisposable
{
    private readonly PublicApiClient api;
    private readonly string release;
    private readonly string manifestId;
    private readonly byte[] manifest;
    private readonly IReadOnlyList<byte[]> chunks;
    private readonly EncryptedResourceCatalog? catalog;
    private readonly Timer observer;
    /// <summary>
    /// 1 when the last timer tick saw the route report state 1, otherwise 0; it is written with
    /// Volatile so HasVerifiedLease can read it without taking the lock.
    /// </summary>
    private int valid;
    private readonly object gate = new();
    private NativeLease? route;
    private CancellationTokenSource? cancellation;
    private Task? renewal;
    private ulong account;
    private string? token;
    private bool disposed;
    public bool HasVerifiedLease => Volatile.Read(ref valid) != 0;
    public NativeAudioAuthority(PublicApiClient api, string release, string manifestId, byte[] manifest, IReadOnlyList<byte[]> chunks)
    {
        // Copies the manifest and every chunk so later changes by the caller cannot alter what
        // renewals send.
        this.api = api; this.release = release; this.manifestId = manifestId; this.manifest = (byte[])manifest.Clone(); this.chunks = chunks.Select(x => (byte[])x.Clone()).ToArray();
        // The timer begins firing on the thread pool every 250 ms before the constructor returns,
        // so failure paths after this point must dispose it.
        observer = new(_ => Observe(), null, 250, 250);
    }
    /// <summary>
    /// Taking the lock keeps Observe from reading a route that Detach is disposing; a missing
    /// route, another state byte or any exception from State all report 0.
    /// </summary>
    private void Observe() { lock (gate) { if (disposed) return; try { Volatile.Write(ref valid, route?.State()[0] == 1 ? 1 : 0); } catch { Volatile.Write(ref valid, 0); } } }

    public NativeAudioAuthority(PublicApiClient api, string release, EncryptedResourceCatalog catalog, string manifestId)
        : this(api, release, manifestId, Array.Empty<byte>(), Array.Empty<byte[]>())
    {
        this.catalog = catalog;
        // Requires a catalog entry with this manifest id and Kind "ref"; without one, the timer
        // that the chained constructor started is disposed before throwing.
        if (!catalog.Resources.Any(x => x.ManifestId == manifestId && x.Kind == "ref"))
        {
            observer.Dispose();
            throw new InvalidDataException("Installed wind resource missing");
        }
    }

    public void BindSession(ulong id, string sessionToken)
    {
        DeviceProof.Nonce(sessionToken);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Any renewal running for the previous session is stopped and awaited before the new
            // account and token are stored, so two renewals never run together.
            StopRenewal();
            account = id;
            token = sessionToken;
            // Starts nothing until a route is attached; Attach starts the renewal later in that
            // case.
            StartRenewal();
        }
    }

    public void ClearSession()
    {
        lock (gate)
        {
            if (disposed) return;
            // StopRenewal also revokes any attached route and clears the verified flag, but the
            // route stays attached until Detach.
            StopRenewal();
            account = 0;
            token = null;
        }
    }

    public NativeLease Attach()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (route is not null) throw new InvalidOperationException("Stop previous audio route first");
            route = new NativeLease();
            // If starting renewal throws, the new route is disposed and cleared so a later Attach
            // is not blocked by the check above.
            try { StartRenewal(); return route; }
            catch { route.Dispose(); route = null; throw; }
        }
    }

    public void Detach(NativeLease lease)
    {
        lock (gate)
        {
            // Only the exact instance returned by Attach is accepted; renewal is stopped before
            // the lease is disposed so the task is no longer using it.
            if (!ReferenceEquals(route, lease)) throw new InvalidOperationException("Route owner mismatch");
            StopRenewal();
            route = null;
            lease.Dispose();
        }
    }

    /// <summary>
    /// Callers hold gate. It needs both a route and a token, and it picks the renewal constructor
    /// that matches whichever constructor built this authority.
    /// </summary>
    private void StartRenewal()
    {
        if (route is null || token is null) return;
        cancellation = new();
        var renewalWork = catalog is null
            ? new NativeLeaseRenewal(route, api, release, manifestId, manifest, chunks)
            : new NativeLeaseRenewal(route, api, release, catalog, manifestId);
        renewal = renewalWork.RunAsync(account, token, cancellation.Token);
    }

    private void StopRenewal()
    {
        cancellation?.Cancel();
        // Blocks until the renewal task ends; cancellation is expected and swallowed, while any
        // other exception reaches the caller after the finally block has reset state.
        try { renewal?.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
        finally
        {
            renewal = null;
            cancellation?.Dispose();
            cancellation = null;
            // Runs even when no renewal existed, so the route is always revoked and the flag
            // cleared whenever renewal stops.
            route?.Revoke();
            Volatile.Write(ref valid, 0);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            // Disposal is refused while a route is attached, so callers must Detach first.
            if (route is not null) throw new InvalidOperationException("Stop audio before disposing authority");
            StopRenewal();
            disposed = true;
            token = null;
        }
        // Disposed outside the lock; a tick that is still pending sees disposed and returns
        // without touching the route.
        observer.Dispose();
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NativeBetaLogin : IDisposable
{
    private readonly ApiConfiguration configuration;
    private readonly NativeDeviceRequestSigner signer;
    private readonly HttpClient http;

    public NativeBetaLogin(ApiConfiguration configuration, NativeDeviceRequestSigner signer)
    {
        // Redirects and cookies are off and the timeout is 15 seconds, matching FeatureApiClient's
        // default handler apart from decompression.
        http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };
        this.configuration = configuration;
        this.signer = signer;
    }

    public async Task<SessionResultDto> RedeemAsync(string code, CancellationToken cancellationToken = default)
    {
        DeviceProof.Nonce(code);
        // The fingerprint is set to the device id, and the wrap key hash is computed locally from
        // the wrapping public key bytes.
        var device = new DeviceDto
        {
            DeviceId = signer.DeviceId,
            PublicKeySpki = signer.SigningPublicSpki,
            DeviceFingerprint = signer.DeviceId,
            WrapPublicKeySpki = signer.WrappingPublicSpki,
            WrapKeyHash = DeviceProof.Hash(Convert.FromBase64String(signer.WrappingPublicSpki)),
        };
        // No naming policy is applied, so the outer keys are the lowercase "device" and "code" as
        // written, and DeviceDto's own member names are serialized as that type declares them.
        var body = JsonSerializer.SerializeToUtf8Bytes(new { device, code });
        var nonce = DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32));
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The path here must match the request URI below, since the server-side proof would be
        // rebuilt from the path as well; "-" marks the absence of a session token.
        var proof = DeviceProof.Build(configuration, "POST", "/beta/v1/auth/redeem", body, "-", signer.DeviceId, time, nonce);
        var signature = await signer.SignSha256Async(configuration, SHA256.HashData(proof), cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(configuration.Origin, "/beta/v1/auth/redeem")) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Add("X-Evp-Time", time.ToString(System.Globalization.CultureInfo.InvariantCulture));
        request.Headers.Add("X-Evp-Nonce", nonce);
        request.Headers.Add("X-Evp-Signature", DeviceProof.Base64Url(signature));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Any non-success status throws without reading the body, unlike FeatureApiClient, which
        // parses JSON error bodies.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("Invitation exchange rejected: " + (int)response.StatusCode);
        if (response.Content.Headers.ContentType?.MediaType != "application/json" || response.Content.Headers.ContentLength is > 65536)
            throw new InvalidDataException("Invitation response envelope");
        using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) != 0)
        {
            if (output.Length + read > 65536) throw new InvalidDataException("Invitation response size");
            output.Write(buffer, 0, read);
        }
        // No contract schema check happens here; only strict deserialization with unmapped members
        // disallowed guards the shape.
        return JsonSerializer.Deserialize<SessionResultDto>(output.ToArray(), new JsonSerializerOptions
        {
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
            RespectNullableAnnotations = true,
        }) ?? throw new InvalidDataException("Invitation response missing");
    }

    public void Dispose() => http.Dispose();
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NativeDeviceRequestSigner : IDeviceRequestSigner, IDisposable
{
    private static class Native
    {
        private const string Dll = "calmenex_authorized_dsp.dll";
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32)]
        internal static extern DeviceHandle ep_n1_device_open();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void ep_n1_device_close(IntPtr handle);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int ep_n1_device_id(DeviceHandle handle, [Out] byte[] id, uint capacity);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int ep_n1_device_public(DeviceHandle handle, uint wrapping, [Out] byte[]? buffer, uint capacity, out uint required);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int ep_n1_sign_digest(DeviceHandle handle, byte[] digest, uint size, [Out] byte[] signature, uint capacity);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr ep_n1_last_error();
    }
    /// <summary>
    /// A SafeHandle, so the native close runs once, through Dispose or finalization; a zero or -1
    /// handle counts as invalid and is never closed.
    /// </summary>
    private sealed class DeviceHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        public DeviceHandle() : base(true) { }
        protected override bool ReleaseHandle() { Native.ep_n1_device_close(handle); return true; }
    }
    private readonly DeviceHandle device;
    private readonly ApiConfiguration deployment;
    public string DeviceId { get; }
    public string SigningPublicSpki { get; }
    public string WrappingPublicSpki { get; }
    private NativeDeviceRequestSigner(ApiConfiguration deployment)
    {
        this.deployment = deployment;
        device = Native.ep_n1_device_open();
        // An invalid handle is disposed without calling close, and the message comes from the
        // native last-error text.
        if (device.IsInvalid) { device.Dispose(); throw Failure(); }
        try
        {
            var idBytes = new byte[65];
            Check(Native.ep_n1_device_id(device, idBytes, (uint)idBytes.Length));
            // Only the first 64 bytes become the id; the buffer has one extra byte beyond them.
            DeviceId = Encoding.ASCII.GetString(idBytes, 0, 64);
            SigningPublicSpki = Convert.ToBase64String(Public(0));
            WrappingPublicSpki = Convert.ToBase64String(Public(1));
            // The signing key must hash to the device id, the same rule RedeemInvitationAsync
            // applies; any failure in this block disposes the handle before rethrowing.
            if (DeviceProof.Hash(Convert.FromBase64String(SigningPublicSpki)) != DeviceId)
                throw new InvalidOperationException("Native device identity mismatch");
        }
        catch { device.Dispose(); throw; }
    }
    public static Task<NativeDeviceRequestSigner> CreateAsync(ApiConfiguration deployment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(deployment);
        // Runs the native open on the thread pool; the token only prevents the work from starting.
        return Task.Run(() => new NativeDeviceRequestSigner(deployment), cancellationToken);
    }
    public async ValueTask<byte[]> SignSha256Async(ApiConfiguration deployment, ReadOnlyMemory<byte> digest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(deployment);
        // Signing is bound to the Environment and Authority the signer was created with.
        if (deployment.Environment != this.deployment.Environment || deployment.Authority != this.deployment.Authority)
            throw new InvalidOperationException("Device signer deployment mismatch");
        if (digest.Length != 32) throw new ArgumentException("SHA-256 digest must be 32 bytes", nameof(digest));
        // The digest is copied before the thread-pool hop, so the caller's memory may change once
        // this call returns.
        var input = digest.ToArray();
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The native call must fill a fixed 64-byte signature; a nonzero result becomes an
            // exception through Check.
            var signature = new byte[64];
            Check(Native.ep_n1_sign_digest(device, input, 32, signature, 64));
            return signature;
        }, cancellationToken).ConfigureAwait(false);
    }
    private byte[] Public(uint wrapping)
    {
        // First call with a null buffer only asks for the size; sizes of 0 or above 1024 are
        // rejected before allocating.
        Check(Native.ep_n1_device_public(device, wrapping, null, 0, out var required));
        if (required is > 1024 or 0) throw new InvalidOperationException("Native public key size");
        var output = new byte[(int)required];
        Check(Native.ep_n1_device_public(device, wrapping, output, required, out var written));
        // The second call must report the same byte count it was sized for.
        if (written != required) throw new InvalidOperationException("Native public key size changed");
        return output;
    }
    public void Dispose() => device.Dispose();
    private static void Check(int result) { if (result != 0) throw Failure(); }
    private static Exception Failure()
    {
        // A null error pointer yields "UNKNOWN" as the message text.
        var text = Marshal.PtrToStringAnsi(Native.ep_n1_last_error()) ?? "UNKNOWN";
        return new InvalidOperationException("Native authorization: " + text);
    }
}
