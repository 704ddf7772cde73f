/*
 * Checks a beta package manifest and its native libraries, saves the signed-in session (encrypted
 * for the current user) and the audio routing choice to disk, and builds the runtime that connects
 * session, flow, audio host, cable setup and updates. BetaNativePackage throws during construction
 * unless the manifest fields, the native set and each file hash match, so HostManifest and
 * References only run on a checked package. Both stores write through BetaPersistence.WriteAtomic
 * and return null for missing, oversized or unreadable files. BetaRuntime creates its parts in the
 * constructor. StartAsync then refreshes public state, restores the session and ensures first
 * setup, and DisposeAsync stops cable checks before disposing the session and whatever it owns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Calmenex.Installation;
using Calmenex.Engine;
using Calmenex.Updates;
using Calmenex.PublicApi;

namespace Calmenex.Beta;

internal sealed class BetaNativePackage
{
    /// <summary>
    /// Expected engine hash: the constructor throws unless the manifest's engine entry carries
    /// exactly this value, and that file is then verified against it.
    /// </summary>
    internal const string EngineSha256 = "d1afdfbc9befcc90883cfb27110e087f650e9b9848d6aa8661fd95bd136f4f55";
    private readonly string root;
    internal PackageManifest Manifest { get; }

    internal BetaNativePackage(string root, byte[] compiled)
    {
        // Kept as an absolute path; every native file and reference is resolved under it through
        // PackageFiles.FileInRoot or ReferenceAudio.Load.
        this.root = Path.GetFullPath(root);
        // Disallow makes deserialisation throw on any JSON property with no matching member, so
        // extra fields fail instead of being ignored; a JSON null result becomes
        // InvalidDataException.
        Manifest = JsonSerializer.Deserialize<PackageManifest>(compiled,
            new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })
            ?? throw new InvalidDataException("Beta package missing");
        // Every condition must hold: exact schema, app id, channel and build mode, LocalTestOnly
        // false, exactly three native entries and one to five references, so six references throws
        // here.
        if (Manifest.Schema != "calmenex.client.beta-package.v2" || Manifest.AppId != "Calmenex.Client"
            || Manifest.Channel != "beta" || Manifest.LocalTestOnly || Manifest.BuildMode != "beta"
            || Manifest.ExportShape != "hardened-minimal-15-exports" || Manifest.Native.Length != 3
            || Manifest.References.Length is < 1 or > 5)
            throw new InvalidDataException("Reviewed unbound production beta package required");
        // The result is discarded; the call is kept only for the check Parse performs on the
        // version string.
        ReleaseVersion.Parse(Manifest.Version);
        // The sorted kinds must equal auth, engine, host exactly, so a duplicate or unknown kind
        // fails (auth, auth, host sorts differently), and Single on engine can only see one match.
        if (!Manifest.Native.Select(static x => x.Kind).Order().SequenceEqual(["auth", "engine", "host"])
            || Manifest.Native.Single(static x => x.Kind == "engine").Sha256 != EngineSha256)
            throw new InvalidDataException("Beta native set/pin");
        foreach (var item in Manifest.Native)
        {
            // Each path is fixed by its kind, e.g. kind host must be engine/calmenex_host.dll.
            if (item.FileName != "engine/calmenex_" + item.Kind + ".dll") throw new InvalidDataException("Beta native path");
            // Each native file is verified against its own manifest hash at construction, before
            // any path is handed out.
            PackageFiles.Verify(PackageFiles.FileInRoot(this.root, item.FileName), item.Sha256);
        }
    }
    internal LocalHostManifest HostManifest()
    {
        // Single cannot fail here because the constructor proved each kind occurs once.
        NativeAsset Required(string kind) => Manifest.Native.Single(a => a.Kind == kind);
        return new LocalHostManifest(
            PackageFiles.FileInRoot(root, Required("host").FileName),
            PackageFiles.FileInRoot(root, Required("auth").FileName),
            PackageFiles.FileInRoot(root, Required("engine").FileName),
            Required("host").Sha256, Required("auth").Sha256, Required("engine").Sha256);
    }
    /// <summary>
    /// References are loaded anew from the package root on each call; nothing is cached.
    /// </summary>
    internal HostReference[] References() => Manifest.References.Select(reference => ReferenceAudio.Load(root, reference)).ToArray();
}

internal sealed record SavedBetaSession(string Origin, long UserId, string SessionToken, long SessionExpiresAt)
{
    /// <summary>
    /// Replaces the record's default ToString, which would print every property including
    /// SessionToken.
    /// </summary>
    public override string ToString() => "SavedBetaSession [redacted]";
}
internal sealed class BetaSessionStore(string directory) : IBetaSessionStore
{
    /// <summary>
    /// Extra entropy mixed into the DPAPI protection; Unprotect needs the same bytes and the same
    /// Windows user.
    /// </summary>
    private static readonly byte[] entropy = Encoding.UTF8.GetBytes("calmenex.beta.session.v1");
    private readonly string path = Path.Combine(directory, "beta-session.dpapi");
    public SavedBetaSession? Load()
    {
        if (!File.Exists(path)) return null;
        try
        {
            // Files over 16384 bytes are treated as absent rather than read.
            if (new FileInfo(path).Length > 16384) return null;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
            // The plaintext is zeroed even when deserialisation throws; IO, decryption and JSON
            // failures all return null, so startup proceeds without a saved session.
            try { return JsonSerializer.Deserialize<SavedBetaSession>(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or JsonException) { return null; }
    }
    public void Save(SavedBetaSession value)
    {
        // The token goes through DeviceProof.Nonce with its result discarded, and a UserId below 1
        // throws, both before anything is written.
        DeviceProof.Nonce(value.SessionToken);
        if (value.UserId < 1) throw new InvalidDataException("Beta session identity");
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(value);
        try { BetaPersistence.WriteAtomic(path,
            ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public void Clear() { if (File.Exists(path)) File.Delete(path); }
}
internal sealed record SavedBetaRouting(string VirtualEndpointId, string HeadphoneEndpointId);
internal sealed class BetaRoutingStore(string directory) : IBetaRoutingStore
{
    private readonly string path = Path.Combine(directory, "beta-routing.json");
    /// <summary>
    /// Stored as plain JSON, not encrypted like the session, with the same 16384-byte cap and null
    /// on IO or JSON failure.
    /// </summary>
    public SavedBetaRouting? Load()
    { try { return File.Exists(path) && new FileInfo(path).Length <= 16384 ? JsonSerializer.Deserialize<SavedBetaRouting>(File.ReadAllBytes(path)) : null; } catch (Exception ex) when (ex is IOException or JsonException) { return null; } }
    public void Save(SavedBetaRouting value) => BetaPersistence.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(value));
    public void Clear() { if (File.Exists(path)) File.Delete(path); }
}
internal static class BetaPersistence
{
    public static void WriteAtomic(string path, byte[] bytes)
    {
        // Creates the parent folder so the first save into a new storage directory succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temp name in the same folder keeps concurrent writers apart, and the
        // overwriting move swaps in the complete file instead of leaving a partly written one at
        // path.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }
}

internal sealed class BetaRuntime : IAsyncDisposable
{
    public BetaSession Session { get; }
    public BetaFlow Flow { get; }
    public BetaUpdates Updates { get; }
    public IHostAudio AudioHost { get; }
    public uint LoudMask { get; }
    public string SessionDirectory { get; }
    /// <summary>
    /// True only when no shared BetaUpdates was passed; only then does this runtime dispose it.
    /// </summary>
    private readonly bool ownsUpdates;
    private readonly object disposalGate = new();
    private readonly CancellationTokenSource cableLifetime = new();
    private readonly BetaAccountsClient? ownedAccounts;
    /// <summary>
    /// 0/1 flag flipped with Interlocked so cable checks start at most once.
    /// </summary>
    private int cableChecksStarted;
    /// <summary>
    /// Cached disposal task returned to every DisposeAsync caller.
    /// </summary>
    private Task? disposal;
    public Task CableChecks { get; private set; } = Task.CompletedTask;
    public BetaRuntime(BetaConfiguration configuration, NativeHost host, bool singleInstance, string? compiledUpdatePublicKey = null, string currentVersion = "0.1.9", string? storageDirectory = null, string? sessionDirectory = null, HttpMessageHandler? transport = null, ICableHelper? cableHelper = null, IBetaAccountAuthentication? accountAuthentication = null, BetaUpdates? sharedUpdates = null)
    {
        configuration.Validate();
        NativeHostIdentity identity = new(host, configuration.Api);
        // Stores share the storage folder, while each runtime by default gets its own session
        // folder named with a fresh GUID.
        string storage = storageDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calmenex");
        SessionDirectory = sessionDirectory ?? Path.Combine(storage, "sessions", "beta-" + Guid.NewGuid().ToString("N"));
        // With no injected authentication, an accounts client is created and owned here, and
        // disposed in DisposeCore.
        if (accountAuthentication is null)
        {
            ownedAccounts = new BetaAccountsClient(configuration.Api,
                new NativeBetaAccountProofSigner(identity, configuration.Api));
            accountAuthentication = ownedAccounts;
        }
        Session = new BetaSession(configuration, new FeatureApiClient(configuration.Api, identity, transport),
            identity, new ServiceStatusClient(configuration), store: new BetaSessionStore(storage), accountAuthentication: accountAuthentication);
        LoudMask = host.Caps.LoudMask;
        AudioHost = new BetaAudioHost(host, Session);
        Flow = new BetaFlow(Session, singleInstance, new BetaRoutingStore(storage), SessionDirectory,
            new CableSetup(cableHelper ?? new CableHelper(), new CableProgressStore(storage), directory: SessionDirectory));
        ownsUpdates = sharedUpdates is null;
        Updates = sharedUpdates ?? new BetaUpdates(configuration, compiledUpdatePublicKey, currentVersion);
        Flow.FirstSetupPrepared = () =>
        {
            // Exchange returns the previous value, so a second callback sees 1 and returns without
            // starting another check.
            if (Interlocked.Exchange(ref cableChecksStarted, 1) != 0) return;
            // The token is passed both to Task.Run and to the checks, so cancelling at disposal
            // stops a check that is queued or running.
            CableChecks = Task.Run(() => Flow.StartCableChecksAsync(cableLifetime.Token), cableLifetime.Token);
        };
    }

    public async Task StartAsync(Func<EnvironmentReport>? read = null, CancellationToken ct = default)
    {
        // A duplicate instance starts nothing, not even StartupPending.
        if (Flow.View.FirstRun.Page == BetaPage.DuplicateInstance) return;
        // Stays true for the whole sequence and is reset in finally, even on failure or
        // cancellation.
        Flow.StartupPending = true;
        try
        {
            Flow.PrepareEnvironment(read);
            // The async check runs only when synchronous preparation did not finish and a saved
            // routing exists.
            if (!Flow.EnvironmentPrepared && Flow.HasSavedRouting)
                await Flow.CheckEnvironmentAsync(ct: ct, resetCableFailure: false).ConfigureAwait(false);
            // Order matters: public status first, then the saved session, then first setup.
            await Session.RefreshPublicAsync(ct).ConfigureAwait(false);
            await Session.RestoreSessionAsync(ct).ConfigureAwait(false);
            await Flow.EnsureFirstSetupAsync(ct).ConfigureAwait(false);
        }
        finally { Flow.StartupPending = false; }
    }
    public Task CheckUpdatesAsync(CancellationToken ct = default)
    {
        // Allowed only while the current view offers the CheckUpdates action; otherwise it throws.
        if (!Flow.View.FirstRun.Actions.HasFlag(BetaActions.CheckUpdates))
            throw new InvalidOperationException("Update action unavailable");
        return Updates.CheckAsync(ct);
    }
    public void ScheduleUpdateAfterAudioStopped()
    {
        // Updates can only be scheduled once the flow has reached the Closed page.
        if (Flow.View.FirstRun.Page != BetaPage.Closed)
            throw new InvalidOperationException("Exit required before update application");
        Updates.ScheduleAfterAudioStopped();
    }
    public ValueTask DisposeAsync()
    {
        // The lock with ??= makes concurrent or repeated calls share one DisposeCore task.
        lock (disposalGate) return new ValueTask(disposal ??= DisposeCore());
    }
    private async Task DisposeCore()
    {
        // Cancels first, then waits up to 9 seconds; cancellation and timeout are swallowed, other
        // failures propagate, and the token source is disposed in every case.
        cableLifetime.Cancel();
        try { await CableChecks.WaitAsync(TimeSpan.FromSeconds(9)).ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { }
        finally { cableLifetime.Dispose(); }
        // The session is disposed only after cable checks have stopped or timed out.
        await Session.DisposeAsync().ConfigureAwait(false);
        ownedAccounts?.Dispose();
        if (ownsUpdates) await Updates.DisposeAsync().ConfigureAwait(false);
    }
}
