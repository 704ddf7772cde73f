/*
 * Keeps a native lease current by asking the API for a fresh lease and passing it to the native
 * wrapper. Resource material comes either from buffers copied at construction or from an encrypted
 * catalog loaded on each refresh. RefreshAsync performs one Begin, request and Accept sequence
 * under a semaphore, and revokes the native binding on authorization or local data failures.
 * RunAsync binds once, then repeats refreshes with a randomized interval after success and
 * exponential backoff after failures until cancelled. When the loop ends, it revokes the binding
 * and clears the running flag.
 */
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace Calmenex.PublicApi;

[SupportedOSPlatform("windows")]
public sealed class NativeLeaseRenewal
{
    private readonly NativeLease native;
    private readonly PublicApiClient api;
    private readonly string releaseId, manifestId;
    private readonly byte[] manifest;
    private readonly IReadOnlyList<byte[]> chunks;
    private readonly EncryptedResourceCatalog? catalog;
    /// <summary>
    /// Serializes refreshes so one request's Begin and Accept never interleave with another's.
    /// </summary>
    private readonly SemaphoreSlim requestGate = new(1, 1);
    /// <summary>
    /// Set to 1 while a RunAsync loop is active, through Interlocked.
    /// </summary>
    private int running;
    public NativeLeaseRenewal(NativeLease native, PublicApiClient api, string releaseId, string manifestId,
        byte[] manifest, IReadOnlyList<byte[]> chunks)
    {
        this.native = native; this.api = api; this.releaseId = releaseId; this.manifestId = manifestId;
        // Copies protect the stored material from later changes by the caller.
        this.manifest = (byte[])manifest.Clone(); this.chunks = chunks.Select(x => (byte[])x.Clone()).ToArray();
    }
    /// <summary>
    /// The upper bound is exclusive, so the delay is 840 to 960 seconds.
    /// </summary>
    public static TimeSpan RenewalDelay() => TimeSpan.FromSeconds(RandomNumberGenerator.GetInt32(840, 961));
    public NativeLeaseRenewal(NativeLease native, PublicApiClient api, string releaseId,
        EncryptedResourceCatalog catalog, string manifestId)
    {
        this.native = native; this.api = api; this.releaseId = releaseId; this.catalog = catalog;
        this.manifestId = manifestId;
        // Fails early unless the catalog holds a "ref" resource for this manifest; the material is
        // loaded on each refresh instead.
        if (!catalog.Resources.Any(x => x.ManifestId == manifestId && x.Kind == "ref"))
            throw new InvalidDataException("Installed wind resource missing");
        manifest = []; chunks = [];
    }
    public static TimeSpan FailureDelay(int failures) =>
        TimeSpan.FromSeconds(Math.Min(60, 5 * Math.Pow(2, Math.Clamp(failures - 1, 0, 4))));
    public async Task RefreshAsync(string token, CancellationToken cancellationToken = default)
    {
        // Acquired before the try, so a cancelled wait never reaches the Release in the finally.
        await requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        var pending = native.Begin();
        var request = await api.PrepareAsync(Operations.PublicApipostV1LicenseLease, new()
        {
            RuntimeNonce = pending.Nonce, ClientBuild = 1, ReleaseId = releaseId,
            ResourceManifestId = manifestId, KnownAnnouncementsVersion = 0
        }, new(token), cancellationToken: cancellationToken);
        var lease = await api.SendAsync(request, cancellationToken)
            ?? throw new InvalidDataException("Missing lease");
        // A lease that arrives after cancellation is dropped instead of installed.
        cancellationToken.ThrowIfCancellationRequested();
        if (catalog is not null)
        {
            var material = catalog.Load(manifestId);
            native.Accept(pending.Request, lease, material.Manifest, material.Chunks);
        }
        else native.Accept(pending.Request, lease, manifest, chunks);
        }
        catch (PublicApiException x) when (x.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            native.Revoke(); throw;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException
            or InvalidDataException or FormatException or InvalidOperationException or JsonException)
        {
            native.Revoke(); throw;
        }
        finally { requestGate.Release(); }
    }
    /// <summary>
    /// Only one loop may run at a time, because the flag is swapped from 0 to 1 atomically.
    /// </summary>
    public Task RunAsync(ulong account, string token, CancellationToken cancellationToken)
    {
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            throw new InvalidOperationException("A lease renewal loop is already running");
        // CancellationToken.None ensures the delegate always starts, so its finally always revokes
        // and resets the flag.
        return Task.Run(async () =>
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                native.Bind(account, token); int failures = 0;
                while (!cancellationToken.IsCancellationRequested)
                {
                    TimeSpan delay;
                    // A successful refresh resets the failure count, so backoff restarts at 5
                    // seconds.
                    try { await RefreshAsync(token, cancellationToken); failures = 0; delay = RenewalDelay(); }
                    catch (PublicApiException x) when (x.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    {
                        // Authorization failures end the loop without retrying.
                        native.Revoke(); return;
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                    catch (Exception x) when (x is HttpRequestException or OperationCanceledException) { delay = FailureDelay(++failures); }
                    catch (PublicApiException) { delay = FailureDelay(++failures); }
                    catch (Exception x) when (x is IOException or UnauthorizedAccessException
                        or InvalidDataException or FormatException or InvalidOperationException or JsonException)
                    {
                        // Local data failures revoke and retry with backoff.
                        native.Revoke(); delay = FailureDelay(++failures);
                    }
                    // Throws on cancellation, leaving through the finally.
                    await Task.Delay(delay, cancellationToken);
                }
            }
            finally { try { native.Revoke(); } finally { Volatile.Write(ref running, 0); } }
        }, CancellationToken.None);
    }
}
