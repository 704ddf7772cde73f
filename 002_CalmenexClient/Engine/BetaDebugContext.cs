/*
 * Collects beta debug diagnostics for a rendered audio path and exports them as a snapshot folder.
 * A context is built over a session directory and may get one audio sink before audio starts. Each
 * stream is then opened with BeginStream, fed per block through Audio, Gap and Observe from a
 * single owning thread, and closed with EndStream. Frame positions come from one output counter
 * that runs across streams. FlushAndSnapshotAsync writes summaries, per-stream diagnostics and
 * copied logs into a new empty folder, and DisposeAsync requires the stream to be ended first.
 */
namespace Calmenex.Engine;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calmenex.BetaDebug;
using Calmenex.Installation;

internal sealed class BetaDebugContext : IBetaDebugContext, IAsyncDisposable {
    private readonly BetaAutomaticDiagnostics automatic;
    private readonly BetaPageFaults faults;
    /// <summary>
    /// Replaced by each BeginStream; Requested reads it without taking the lock.
    /// </summary>
    private BetaDebugTriageSession? currentTriage;
    private IBetaDebugAudioSink? sink;
    /// <summary>
    /// Total rendered frames across all streams, updated with Interlocked so snapshot threads can
    /// read it while the audio thread adds to it.
    /// </summary>
    private long output;
    /// <summary>
    /// Value of the output counter when the current stream began; Observe adds it to
    /// stream-relative frames.
    /// </summary>
    private long streamOrigin;
    /// <summary>
    /// Set to 1 by the first owned call, after which AttachAudioSink refuses.
    /// </summary>
    private int started;
    private int streamActive;
    /// <summary>
    /// Managed thread id that claimed the current stream, or 0 while unclaimed; BeginStream and
    /// EndStream reset it.
    /// </summary>
    private int owner;
    private int disposed;
    /// <summary>
    /// Makes the first block of each stream emit a new-stream gap marker.
    /// </summary>
    private bool firstBlock;
    private object? nativeIdentity;
    private Calmenex.Engine.EnvironmentReport? environment;
    public string SessionDirectory { get; }
    public long OutputFrame => Interlocked.Read(ref output);
    public Func<string, Task<string[]>>? SnapshotLogs { get; set; }
    /// <summary>
    /// Every diagnostics object passed to BeginStream, kept after its stream ends so each one is
    /// still exported as a route; guarded by control.
    /// </summary>
    private readonly List<ProductionDiagnostics> streams = new();
    private readonly object control = new();
    /// <summary>
    /// Single slot so snapshots never overlap each other or disposal.
    /// </summary>
    private readonly SemaphoreSlim snapshots = new(1, 1);
    private readonly BetaDebugTriage triage = new();
    /// <summary>
    /// A failed link check or directory creation is recorded rather than thrown, and the components
    /// are built with available set to false.
    /// </summary>
    public BetaDebugContext(string sessionDirectory) {
        SessionDirectory = Path.GetFullPath(sessionDirectory);
        var available = true;
        try {
            BetaDebugFiles.EnsureNoLinks(SessionDirectory);
            Directory.CreateDirectory(SessionDirectory);
        } catch (Exception ex) {
            available = false;
            StateReadDiagnostics.Record("BetaDebugContext.initialize", ex);
        }
        automatic = new(Path.Combine(SessionDirectory, "beta-auto"), triage, available);
        faults = new(Path.Combine(SessionDirectory, "beta-faults"), available);
    }
    /// <summary>
    /// Allowed once, and only before any block has claimed ownership; a second attach throws
    /// InvalidOperationException before the null check runs.
    /// </summary>
    public void AttachAudioSink(IBetaDebugAudioSink value) {
        lock (control) {
            ObjectDisposedException.ThrowIf(disposed != 0, this);
            if (sink != null || started != 0) {
                throw new InvalidOperationException("Attach once before audio starts");
            }
            sink = value ?? throw new ArgumentNullException(nameof(value));
        }
    }
    /// <summary>
    /// Throws until the previous stream has been ended, then links the diagnostics and a new triage
    /// session to each other and to this context.
    /// </summary>
    internal void BeginStream(ProductionDiagnostics diagnostics, object? identity = null, Calmenex.Engine.EnvironmentReport? report = null) {
        lock (control) {
            ObjectDisposedException.ThrowIf(disposed != 0, this);
            if (streamActive != 0) {
                throw new InvalidOperationException("Previous audio owner must be joined");
            }
            streams.Add(diagnostics);
            nativeIdentity = identity;
            environment = report;
            streamActive = 1;
            // For example, after 96,000 frames in earlier streams, a row at stream frame 480 is
            // later reported at 96,480.
            streamOrigin = OutputFrame;
            owner = 0;
            firstBlock = true;
            diagnostics.DebugContext = this;
            currentTriage = triage.Begin(identity, report);
            currentTriage.ReadDiagnostics = diagnostics;
            diagnostics.DebugTriageSession = currentTriage;
            automatic.BeginStream(currentTriage);
        }
    }
    /// <summary>
    /// Leaves the diagnostics in streams for export and frees ownership, so the next stream may run
    /// on another thread.
    /// </summary>
    internal void EndStream() {
        lock (control) {
            streamActive = 0;
            owner = 0;
        }
    }
    /// <summary>
    /// CompareExchange claims ownership when it is 0; the same thread passes again, while any other
    /// thread throws.
    /// </summary>
    private void CheckOwner() {
        var thread = Environment.CurrentManagedThreadId;
        var previous = Interlocked.CompareExchange(ref owner, thread, 0);
        if (previous != 0 && previous != thread) {
            throw new InvalidOperationException("One debug audio owner");
        }
        Volatile.Write(ref started, 1);
    }
    internal void BeforeBlock() {
        CheckOwner();
        // Read without the lock, which relies on the single owning thread.
        if (firstBlock) {
            firstBlock = false;
            // ulong.MaxValue stands for an unknown missing count at the start of a new stream.
            Gap(ulong.MaxValue, true);
        }
    }
    /// <summary>
    /// Blocks are taken as two floats per frame, so 960 samples give 480 frames and an odd trailing
    /// sample is dropped. Metadata uses the counter before the add, so the sink sees the block's
    /// first frame, and the counter moves only after both consumers return.
    /// </summary>
    internal void Audio(ReadOnlySpan<float> original, ReadOnlySpan<float> processed, ReadOnlySpan<float> input, ulong inputStart, BetaOwnerState state, bool synthetic) {
        BeforeBlock();
        var frames = original.Length / 2;
        BetaAudioMetadata metadata = new(OutputFrame, frames, inputStart, state.Sequence, state.EffectiveFlags, synthetic);
        sink?.Audio(original, processed, in metadata);
        automatic.Audio(in metadata, in state);
        Interlocked.Add(ref output, frames);
    }
    /// <summary>
    /// Records a discontinuity at the current output frame without advancing the counter.
    /// </summary>
    internal void Gap(ulong missing, bool newStream = false) {
        CheckOwner();
        BetaAudioGap gap = new(OutputFrame, missing);
        sink?.Discontinuity(in gap);
        // Only the kind, frame, timestamp, missing count and new-stream flag come from this call;
        // the other fields are fixed values.
        DiagnosticRow row = new(DiagnosticKind.Gap, OutputFrame, Stopwatch.GetTimestamp(), 0, 0L, 0, false, missing, 0ul, 0, 0, newStream, null, 0ul, 0d, 0, 0L, ReadDeadlineSource.Unknown, 0ul, 0ul, true, ulong.MaxValue, ulong.MaxValue, false);
        automatic.Event(in row);
    }
    internal void Observe(in DiagnosticRow row) {
        // Negative frames pass through unchanged; others are shifted by the stream origin, and
        // both the shifted and the original rows are passed on.
        var adjusted = row with { Frame = row.Frame < 0 ? row.Frame : streamOrigin + row.Frame };
        automatic.Event(in adjusted, in row);
    }
    internal void Requested(ControlReceipt receipt) {
        // Copied to a local so a concurrent swap cannot change it between the null check and the
        // call; calls made before any stream are ignored.
        var session = currentTriage;
        if (session != null) {
            triage.Requested(session, receipt);
        }
    }
    internal void Projection(BetaDebugTriageSession session, HostProjection? projection, long dropped) {
        // Drops are routed even when no projection is given.
        triage.RouteDrops(session, dropped);
        if (projection is { } value) {
            triage.Projection(session, value);
        }
    }
    internal void Supply(BetaDebugTriageSession session, in DiagnosticRow row) {
        triage.Supply(session, in row);
    }
    internal void CaptureOverflows(long total) => triage.CaptureOverflows(total);
    /// <summary>
    /// Serialized by the semaphore. The destination is resolved under beta-debug-snapshots, must be
    /// empty, and the returned paths are relative to it.
    /// </summary>
    public async Task<BetaDebugSnapshotFiles> FlushAndSnapshotAsync(string destination, CancellationToken cancellationToken = default) {
        await snapshots.WaitAsync(cancellationToken).ConfigureAwait(false);
        var root = string.Empty;
        try {
            ObjectDisposedException.ThrowIf(disposed != 0, this);
            var debugRoot = Path.Combine(SessionDirectory, "beta-debug-snapshots");
            root = BetaDebugFiles.Within(debugRoot, destination);
            BetaDebugFiles.EnsureNoLinks(root);
            Directory.CreateDirectory(root);
            // Refusing a non-empty folder keeps two snapshots from mixing their files.
            if (Directory.EnumerateFileSystemEntries(root).Any()) {
                throw new IOException("Fresh debug snapshot required");
            }
            // Hands over the current fault summary before flushing, so the flushed state includes
            // it.
            automatic.SetPageFaults(faults.Summary());
            await automatic.FlushAsync(cancellationToken).ConfigureAwait(false);
            var files = new List<string>();
            // Writes the whole file at once and records its relative name for the manifest.
            void Json(string name, object value) {
                File.WriteAllBytes(Path.Combine(root, name), JsonSerializer.SerializeToUtf8Bytes(value));
                files.Add(name);
            }
            using var process = Process.GetCurrentProcess();
            Json("version.json", new {
                application = typeof(BetaDebugContext).Assembly.GetName().Version?.ToString(), origin = "beta-debug-production", engine = nativeIdentity, replaySafe = false,
                timestampBasis = "冷启动重放；录音前DSP状态和调度未知，仅供诊断"
            });
            Json("machine.json", new { os = RuntimeInformation.OSDescription, architecture = RuntimeInformation.OSArchitecture.ToString(), processors = Environment.ProcessorCount, workingSet = process.WorkingSet64, privateMemory = process.PrivateMemorySize64, replaySafe = false });
            Json("settings.json", new { report = environment, controls = "owner-adopted controls in blocks.jsonl; requested UI controls cannot grant native permission" });
            Json("instance-summary.json", new { replaySafe = true, outputFrame = OutputFrame, currentOwnerRoutes = streams.Count, automatic = automatic.Summary() });
            ProductionDiagnostics[] ownerDiagnostics;
            // Copied under the lock because BeginStream can add to the list concurrently.
            lock (control) {
                ownerDiagnostics = streams.ToArray();
            }
            var routes = new List<object>();
            // Routes are numbered in BeginStream order, and a route's summary.json is read back
            // only if the route wrote one.
            for (var i = 0; i < ownerDiagnostics.Length; i++) {
                var relative = $"diagnostics/route-{i}";
                var output = Path.Combine(root, relative);
                foreach (var file in ownerDiagnostics[i].Snapshot(output)) {
                    files.Add($"{relative}/{file}");
                }
                var summaryPath = Path.Combine(output, "summary.json");
                if (File.Exists(summaryPath)) {
                    routes.Add(JsonSerializer.Deserialize<JsonElement>(File.ReadAllBytes(summaryPath)));
                }
            }
            // This local shadows the triage field. The lookups below use null-conditional access,
            // so missing keys export as null.
            var triage = automatic.TriageSnapshot(faults.Samples());
            Json("beta-triage.json", triage);
            Json("dsp-acceptance.json", new {
                engine = nativeIdentity, engineDllSha256 = triage["engineDllSha256"], nativeCounters = "UNKNOWN_NOT_MEASURED_BY_THIS_EXPORT"
            });
            // GetProperty throws KeyNotFoundException if the summary lacks the named properties.
            var routeSummary = JsonSerializer.SerializeToElement(automatic.Summary());
            Json("session-summary.json", new {
                outputFrames = OutputFrame,
                session = new {
                    worstCallback = triage["diagnostics"]?["realtime"]?["worstCallbackMs"], callbackOverruns = triage["diagnostics"]?["realtime"]?["callbackOverruns"],
                    readTiming = triage["diagnostics"]?["realtime"]?["readTiming"], deadlineMisses = triage["diagnostics"]?["realtime"]?["deadlineMisses"],
                    automatic = new {
                        audioSessionId = triage["diagnostics"]?["audioSessionId"], runtimeSampleRate = 48_000, channels = 2,
                        bufferFrames = (long?)null, outputFrames = OutputFrame, clockIdentity = "monotonic rendered output; native input clock is not inferred from this",
                        slowPropagations = new { count = routeSummary.GetProperty("successful_slow_events"), thresholdMs = 20 }, captureOverflows = routeSummary.GetProperty("detected_wind_losses"), latestRoute = routes.LastOrDefault()
                    }, routes
                },
                automatic = routeSummary,
                limitations = "unexposed per-resource searches and exact callback fault attribution remain unknown"
            });
            foreach (var name in await automatic.SnapshotAsync(Path.Combine(root, "diagnostics", "automatic"), cancellationToken).ConfigureAwait(false)) {
                files.Add("diagnostics/automatic/" + name);
            }
            faults.Snapshot(Path.Combine(root, "diagnostics", "automatic", "page-faults.jsonl"));
            files.Add("diagnostics/automatic/page-faults.jsonl");
            // Optional callback that writes into the logs folder and returns the names it wrote.
            if (SnapshotLogs is not null) {
                foreach (var name in await SnapshotLogs(Path.Combine(root, "logs")).ConfigureAwait(false)) {
                    files.Add("logs/" + name);
                }
            }
            // Copies state-read-0 to state-read-3 when present. Each copy reads at most 1,052,672
            // bytes from the start and is cut after the last newline, so a 2 MB file yields only
            // its complete lines within that prefix, and a prefix with no newline is skipped.
            for (var i = 0; i < 4; i++) {
                var name = $"state-read-{i}.jsonl";
                var source = Path.Combine(SessionDirectory, name);
                if (!File.Exists(source)) {
                    continue;
                }
                BetaDebugFiles.EnsureNoLinks(source);
                using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var bytes = new byte[(int)Math.Min(stream.Length, 1_048_576 + 4_096)];
                await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
                var end = Array.LastIndexOf(bytes, (byte)'\n');
                if (end < 0) continue;
                Directory.CreateDirectory(Path.Combine(root, "logs"));
                File.WriteAllBytes(Path.Combine(root, "logs", name), bytes[..(end + 1)]);
                files.Add("logs/" + name);
            }
            foreach (var name in CableDiagnostics.Snapshot(SessionDirectory, Path.Combine(root, "logs"), CableDiagnostics.HelperLogs)) {
                files.Add("logs/" + name);
            }
            // Same prefix-and-cut copy as above, capped at 1,048,576 bytes.
            var check = Path.Combine(SessionDirectory, "environment-check.jsonl");
            if (File.Exists(check)) {
                BetaDebugFiles.EnsureNoLinks(check);
                using var stream = new FileStream(check, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var bytes = new byte[(int)Math.Min(stream.Length, 1_048_576)];
                await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
                var end = Array.LastIndexOf(bytes, (byte)'\n');
                if (end >= 0) {
                    Directory.CreateDirectory(Path.Combine(root, "logs"));
                    File.WriteAllBytes(Path.Combine(root, "logs", "environment-check.jsonl"), bytes[..(end + 1)]);
                    files.Add("logs/environment-check.jsonl");
                }
            }
            // The environment report is written as a single JSON line.
            if (environment != null) {
                Directory.CreateDirectory(Path.Combine(root, "logs"));
                File.WriteAllText(Path.Combine(root, "logs", "environment.jsonl"), JsonSerializer.Serialize(environment) + "\n");
                files.Add("logs/environment.jsonl");
            }
            // Written last so its file list covers every earlier file, though not the manifest
            // itself.
            Json("diagnostic-manifest.json", new { schema = "calmenex.beta-host.snapshot.v1", createdUtc = DateTime.UtcNow, automatic = automatic.Summary(), files = files.ToArray(), sensitive = false, replaySafe = false });
            return new(files.ToArray(), root);
        } finally {
            snapshots.Release();
        }
    }
    /// <summary>
    /// An active stream makes this throw, even on repeat calls. After the first call, the semaphore
    /// wait lets any running snapshot finish first, and the fault summary is taken after faults are
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (streamActive != 0) {
            throw new InvalidOperationException("Join audio before debug shutdown");
        }
        if (Interlocked.Exchange(ref disposed, 1) != 0) {
            return;
        }
        await snapshots.WaitAsync().ConfigureAwait(false);
        faults.Dispose();
        automatic.SetPageFaults(faults.Summary());
        await automatic.DisposeAsync().ConfigureAwait(false);
        snapshots.Dispose();
    }
}

/// <summary>
/// Per-block description; OutputStartFrame is the counter value before the block was added.
/// </summary>
internal readonly record struct BetaAudioMetadata(
    long OutputStartFrame, int Frames, ulong InputStartFrame, uint AdoptedControlSequence, uint EffectiveFlags, bool Synthetic
);

/// <summary>
/// Output position of a discontinuity and the input frames missing there, ulong.MaxValue at a
/// stream start.
/// </summary>
internal readonly record struct BetaAudioGap(long OutputFrame, ulong MissingInputFrames);

/// <summary>
/// Relative paths of the files written and the absolute snapshot folder.
/// </summary>
internal sealed record BetaDebugSnapshotFiles(string[] Files, string RootDirectory);
