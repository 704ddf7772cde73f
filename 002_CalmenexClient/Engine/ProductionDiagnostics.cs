/*
 * Wraps a native audio host with a 432-frame bypass delay line, gap padding and concealment, and
 * records per-block, callback, gap and lock events into bounded JSON-lines diagnostics. Each
 * Process call feeds the delay line first and then the host; on any host failure the stream
 * latches faulted and later blocks pass delayed dry input through instead. HandleGap pads the
 * host's partial block with silence into a side buffer that callers drain with ReadPadding before
 * the next gap. ProductionDiagnostics queues rows in a ring that Flush drains under a lock,
 * writing capped event, incident and lock-loss files plus a rewritten summary.
 */
namespace Calmenex.Engine;
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Calmenex.BetaDebug;

/// <summary>
/// Outcome of one HandleGap call as passed to ProductionDiagnostics.Gap; Partial and Result are -1
/// when the host's partial count already filled a block and the stream faulted.
/// </summary>
internal readonly record struct GapResult(
    ulong Missing,
    int Partial,
    int Padding,
    ulong Notified,
    bool Called,
    int Result);

internal sealed class ProductionProcessor : IDisposable
{
    readonly IHostAudio host;
    readonly ProductionDiagnostics diagnostics;
    /// <summary>
    /// Interleaved stereo delay line of 864 samples, 432 frames, matching the latency the
    /// constructor requires; reading a slot before overwriting it yields input from exactly 432
    /// frames earlier.
    /// </summary>
    readonly float[] dry = new float[864];
    /// <summary>
    /// Delayed input for the current block; it becomes the output after a host failure, so the
    /// bypass stays aligned with the host's 432-frame latency.
    /// </summary>
    readonly float[] raw = new float[768];
    /// <summary>
    /// Never written, so it stays all zeros and serves as the input for padding blocks and as the
    /// input span in synthetic taps.
    /// </summary>
    readonly float[] silence = new float[768];
    /// <summary>
    /// Host output and delayed input from the last padding block, held until ReadPadding hands them
    /// out.
    /// </summary>
    readonly float[] paddingOutput = new float[768];
    readonly float[] paddingRaw = new float[768];
    int cursor;
    int paddingRead;
    int paddingSamples;
    /// <summary>
    /// Stored as int for Volatile and never reset to 0, so after the first failure host.Process is
    /// not called again.
    /// </summary>
    int faulted;
    int disposed;
    /// <summary>
    /// Submitted counts every frame given to Process; rendered counts only frames actually
    /// delivered, so padding adds to it only when read.
    /// </summary>
    long rendered;
    long submitted;
    readonly BetaDebugContext? debug;
    BetaOwnerState paddingState;
    public int LatencyFrames => host.LatencyFrames;

    public long RenderedFrames => Interlocked.Read(ref rendered);
    public long SubmittedFrames => Interlocked.Read(ref submitted);
    public bool Faulted => Volatile.Read(ref faulted) != 0;
    public int PendingPaddingSamples => paddingSamples - paddingRead;

    public ProductionProcessor(IHostAudio host, ProductionDiagnostics diagnostics, BetaDebugContext? debug = null, EnvironmentReport? environment = null)
    {
        // The delay line length is fixed at 432 frames, so any other host latency would misalign
        // the bypass signal.
        if (host.LatencyFrames != 432)
            throw new ArgumentException("Production latency must be 432 frames.");
        this.host = host;
        this.diagnostics = diagnostics;
        this.debug = debug;
        debug?.BeginStream(diagnostics, host.DebugIdentity, environment);
        if (debug is not null) host.DebugAuthorizationObserver = p => debug.Projection(diagnostics.DebugTriageSession, p, diagnostics.Dropped);
    }

    public ControlReceipt Configure(ProductionControls value)
    {
        ControlReceipt receipt = host.Configure(value);
        debug?.Requested(receipt);
        return receipt;
    }

    public HostProjection Project()
    {
        HostProjection value = host.Project();
        // After a fault the host's own view is overridden, because output is now delayed dry input
        // rather than processed audio.
        if (!Faulted) return value;
        return value with { ControlsApplied = false, Problem = "native_audio_error_or_unconsumed_gap" };
    }

    /// <summary>
    /// Cleared once a gap of unknown size arrives and never set again, after which Tap reports
    /// every block's input frame as unknown.
    /// </summary>
    bool inputKnown = true;

    public void Process(float[] input, float[] output, int samples, bool padding = false)
    {
        // Samples are interleaved stereo, so the count must be even and within the 768-sample
        // buffers; for example 768 samples is 384 frames.
        if (samples < 2 || (samples & 1) != 0 || samples > 768 ||
            input.Length < samples || output.Length < samples)
            throw new ArgumentOutOfRangeException(nameof(samples));

        long begin = Stopwatch.GetTimestamp();
        int frames = samples / 2;
        debug?.BeforeBlock();
        // Runs before the host call and even when faulted, so the delay line keeps moving and a
        // later bypass stays continuous.
        for (int i = 0; i < samples; i++)
        {
            raw[i] = dry[cursor];
            dry[cursor] = input[i];
            cursor = (cursor + 1) % dry.Length;
        }

        int result = -1;
        if (!Faulted)
        {
            result = host.Process(input, output, frames);
            if (result >= 0) host.PublishDiagnostics(diagnostics);
        }
        // Covers both a host error and a skipped call, since result stays -1 when already faulted.
        if (result < 0)
        {
            Volatile.Write(ref faulted, 1);
            for (int i = 0; i < samples; i++) output[i] = raw[i];
        }
        if (debug is not null)
        {
            // Without a valid host result an all-unknown state is used, with ulong.MaxValue frame
            // fields marking them unknown.
            BetaOwnerState state = result >= 0 ? host.DebugOwnerState :
                new(ulong.MaxValue, 0, 0, false, 0, 0, false, 0f, 0f,
                    ulong.MaxValue, ulong.MaxValue, false, 0, 0, 0, 0, ulong.MaxValue, 0, 0, -1);
            // A padding block is not tapped yet; its delayed input and state are kept so
            // ReadPadding can tap exactly the samples delivered.
            if (padding)
            {
                raw.AsSpan(0, samples).CopyTo(paddingRaw);
                paddingState = state;
            }
            else Tap(raw.AsSpan(0, samples), output.AsSpan(0, samples), input.AsSpan(0, samples), state, padding);
        }
        long wallTicks = Stopwatch.GetTimestamp() - begin;
        // The block is logged at the submitted frame count from before this block is added.
        diagnostics.Block(SubmittedFrames, frames, wallTicks, result, padding, false, ulong.MaxValue);
        Interlocked.Add(ref submitted, frames);
        if (!padding) Interlocked.Add(ref rendered, frames);
    }

    public GapResult HandleGap(ulong missing)
    {
        // Padding must be fully read first, otherwise the new padding block would overwrite unread
        // samples in paddingOutput.
        if (PendingPaddingSamples != 0)
            throw new InvalidOperationException("Consume previous boundary padding first.");
        if (missing == ulong.MaxValue) inputKnown = false;
        debug?.Gap(missing, false);
        uint partial = host.PartialFrames;
        // A partial count of 384 or more cannot be padded to a 384-frame block, so the stream is
        // faulted and the host is not notified.
        if (partial >= 384)
        {
            Volatile.Write(ref faulted, 1);
            GapResult failed = new(missing, -1, 0, missing, false, -1);
            diagnostics.Gap(failed, RenderedFrames);
            return failed;
        }

        // Pads the host's partial block out to 384 frames: 100 partial frames give 284 padding
        // frames, while 0 partial frames need none.
        int padding = (int)(partial == 0 ? 0 : 384 - partial);
        bool unknownCount = missing == ulong.MaxValue;
        // With a known count only as many frames as are missing are padded: missing 50 with
        // padding 284 pads 50 and notifies nothing; missing 500 pads 284 and notifies 216.
        int known = unknownCount ? padding : (int)Math.Min(missing, (ulong)padding);
        if (known > 0)
        {
            // Known is at most 383, so known * 2 samples stays even and within the 768-sample
            // limit that Process checks.
            Process(silence, paddingOutput, known * 2, padding: true);
            paddingRead = 0;
            paddingSamples = known * 2;
        }
        ulong notified = unknownCount ? ulong.MaxValue : missing - (ulong)known;
        bool called = unknownCount || notified != 0;
        int notify = called ? host.NotifyInputGap(notified) : 0;
        // Any nonzero code from the host's gap notification latches the fault like a failed
        // Process.
        if (notify != 0) Volatile.Write(ref faulted, 1);
        GapResult result = new(missing, (int)partial, known, notified, called, notify);
        diagnostics.Gap(result, RenderedFrames);
        return result;
    }

    public int ReadPadding(float[] output, int count)
    {
        // Copies at most what is pending and returns the count, so callers may drain padding over
        // several calls.
        int available = Math.Min(count, PendingPaddingSamples);
        for (int i = 0; i < available; i++)
            output[i] = paddingOutput[paddingRead + i];
        if (available > 0 && debug is not null)
            Tap(
                paddingRaw.AsSpan(paddingRead, available),
                output.AsSpan(0, available),
                silence.AsSpan(0, available),
                paddingState,
                true);
        paddingRead += available;
        // Padding frames count as rendered only here, when they reach the caller.
        Interlocked.Add(ref rendered, available / 2);
        return available;
    }

    public void Conceal(float[] output, int samples)
    {
        // Concealment outputs silence without calling the host, so the host's and the delay line's
        // state do not advance.
        Array.Clear(output, 0, samples);
        if (debug is not null)
            Tap(
                output.AsSpan(0, samples),
                output.AsSpan(0, samples),
                silence.AsSpan(0, samples),
                new BetaOwnerState(ulong.MaxValue, 0, 0, false, 0, 0, false, 0f, 0f,
                    ulong.MaxValue, ulong.MaxValue, false, 0, 0, 0, 0, ulong.MaxValue, 0, 0, -1),
                true);
        Interlocked.Add(ref rendered, samples / 2);
        diagnostics.Conceal(RenderedFrames, samples / 2);
    }

    void Tap(
        ReadOnlySpan<float> original,
        ReadOnlySpan<float> processed,
        ReadOnlySpan<float> input,
        BetaOwnerState state,
        bool synthetic)
    {
        // Maps the host's input end frame back to where this block's delayed input began, minus
        // block frames and the 432-frame delay: end 10000 with 384 frames gives 9184. Unknown
        // input, synthetic audio or a value too small to subtract yields ulong.MaxValue.
        ulong end = inputKnown && !synthetic && state.InputEndFrame >= (ulong)(original.Length / 2 + 432)
            ? state.InputEndFrame - (ulong)(original.Length / 2 + 432) : ulong.MaxValue;
        debug!.Audio(original, processed, input, end, state, synthetic);
    }

    public void Dispose()
    {
        // Exchange makes disposal run once even when called repeatedly or from several threads.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        host.AudioStopped();
        debug?.EndStream();
        host.Dispose();
    }
}

internal sealed class ProductionDiagnostics : IDisposable
{
    readonly string folder;
    FileStream? events;
    FileStream? incidents;
    FileStream? lockLosses;
    readonly string summaryPath;
    /// <summary>
    /// Producers put rows here from audio paths; Flush takes them, and rows the ring cannot hold
    /// are counted as dropped.
    /// </summary>
    readonly AudioRing<DiagnosticRow> rows = new(8192);
    readonly Utf8JsonWriter json;
    readonly ArrayBufferWriter<byte> buffer = new(4096);
    readonly object writerGate = new();
    /// <summary>
    /// Last known lock state per resource, used to detect a lock-to-unlock transition.
    /// </summary>
    readonly Dictionary<ulong, bool> resourceLocks = new(5);
    long bytes;
    long incidentBytes;
    long lossBytes;
    long blocks;
    long callbacks;
    long losses;
    bool? previousLock;
    HostProjection? lastProjection;
    bool truncated;
    bool disposed;
    string? storageFailure;
    /// <summary>
    /// Sequence counter around read timing updates: odd while RecordRead is writing, even when
    /// done, so ReadTelemetry can detect a torn read.
    /// </summary>
    int readVersion;
    long readCount;
    long readOverruns;
    long deadlineReads;
    long deadlineMisses;
    ReadTimingEvent? longestRead;
    ReadTimingEvent? worstOverrun;
    ReadTimingEvent? worstDeadline;
    /// <summary>
    /// Per-file cap of 8 MiB, 8,388,608 bytes, applied to each JSON-lines file separately.
    /// </summary>
    public const long MaxBytes = 8L << 20;

    internal string? StorageFailure => storageFailure;

    /// <summary>
    /// Keeps running counts and the longest read, worst overrun and latest-finishing deadline read
    /// without allocating per call.
    /// </summary>
    void RecordRead(long begin, long end, long deadline, long ticks, double budget, ReadDeadlineSource source)
    {
        int version = Interlocked.Increment(ref readVersion);
        // Budget milliseconds become stopwatch ticks: 8 ms at 10,000,000 ticks per second is
        // 80,000 ticks; late ticks are completion minus deadline, floored at 0, and 0 when no
        // deadline was given.
        ReadTimingEvent measurement = new(++readCount, begin, end, deadline, ticks,
            (long)(budget * Stopwatch.Frequency / 1000d), Math.Max(0, deadline > 0 ? end - deadline : 0), source);
        if (longestRead is null || ticks > longestRead.Value.WallTicks) longestRead = measurement;
        if (ticks > measurement.BudgetTicks)
        {
            readOverruns++;
            if (worstOverrun is null || ticks - measurement.BudgetTicks >
                worstOverrun.Value.WallTicks - worstOverrun.Value.BudgetTicks)
                worstOverrun = measurement;
        }
        if (deadline > 0)
        {
            deadlineReads++;
            if (end > deadline)
            {
                deadlineMisses++;
                if (worstDeadline is null || measurement.LateTicks > worstDeadline.Value.LateTicks)
                    worstDeadline = measurement;
            }
        }
        // Version + 1 is even again, closing the write window opened by the increment.
        Volatile.Write(ref readVersion, version + 1);
    }

    internal ReadTimingSnapshot? ReadTelemetry()
    {
        // Retries up to 64 times while a write is in progress or the version changed during the
        // copy, and returns null if no consistent copy was taken.
        for (int attempt = 0; attempt < 64; attempt++)
        {
            int before = Volatile.Read(in readVersion);
            if ((before & 1) != 0) { Thread.SpinWait(1); continue; }
            ReadTimingSnapshot value = new(readCount, readOverruns, deadlineReads, deadlineMisses,
                longestRead, worstOverrun, worstDeadline, Stopwatch.Frequency,
                "audio-session cumulative; Read envelope; completion > absolute deadline; maxima retained outside queues; predicted frame clock is not a verified device underrun");
            Thread.MemoryBarrier();
            if (before == Volatile.Read(in readVersion)) return value;
        }
        return null;
    }

    void PrepareReadTelemetry()
    {
        _ = Calmenex.AudioClock.Origin; // Forces the process stopwatch and clock pair.
        // Prepares RecordRead and the ReadTimingEvent constructors here, so JIT work is not done
        // on the first timed callback.
        RuntimeHelpers.PrepareMethod(typeof(ProductionDiagnostics)
            .GetMethod(nameof(RecordRead), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.MethodHandle);
        foreach (var constructor in typeof(ReadTimingEvent).GetConstructors())
            RuntimeHelpers.PrepareMethod(constructor.MethodHandle);
    }

    public ProductionDiagnostics(string folder)
    {
        this.folder = Path.GetFullPath(folder);
        // A folder that cannot be created is recorded instead of thrown; rows are then still
        // counted, but Flush writes no files.
        try { Directory.CreateDirectory(this.folder); }
        catch (Exception ex) { storageFailure = ex.GetType().Name; }
        summaryPath = Path.Combine(this.folder, "summary.json");
        json = new(buffer);
        PrepareReadTelemetry();
    }

    public string Folder => folder; public long Dropped => rows.Dropped;
    internal BetaDebugContext? DebugContext { get; set; }
    internal BetaDebugTriageSession? DebugTriageSession { get; set; }

    internal string[] Snapshot(string destination)
    {
        lock (writerGate)
        {
            // Flushes first so copies include queued rows; after disposal files are copied as they
            // stand.
            if (!disposed) Flush();
            Directory.CreateDirectory(destination);
            List<string> written = [];
            foreach (string name in new[] { "events.jsonl", "incidents.jsonl", "wind-losses.jsonl", "summary.json" })
            {
                string source = Path.Combine(folder, name);
                if (!File.Exists(source)) continue;
                // The source is read with ReadWrite sharing because the diagnostics streams may
                // still be open for writing, and CreateNew makes an existing destination file
                // throw rather than be overwritten.
                BetaDebugFiles.EnsureNoLinks(source);
                using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using FileStream output = new(Path.Combine(destination, name), FileMode.CreateNew);
                input.CopyTo(output);
                written.Add(name);
            }
            return written.ToArray();
        }
    }

    public void Block(long frame, int frames, long ticks, int result, bool padding, bool syntheticEvent = false, ulong inputFrame = ulong.MaxValue)
    {
        // Block rows carry the processor's frame position and wall ticks, and are also shown to
        // the debug context at once.
        DiagnosticRow row = new(DiagnosticKind.Block, frame, Stopwatch.GetTimestamp(), frames,
            ticks, result, padding, 0, 0, 0, 0, false, null, 0, 0, 0, 0,
            ReadDeadlineSource.Unknown, 0, 0, true, inputFrame, ulong.MaxValue, syntheticEvent);
        rows.Put(row);
        DebugContext?.Observe(row);
    }

    public void Callback(long frame, int frames, long ticks, double budget, int mmcss,
        long begin = 0, long end = 0, long deadline = 0, ReadDeadlineSource source = ReadDeadlineSource.Unknown)
    {
        // Missing timestamps are derived: end defaults to now and begin to end minus the measured
        // ticks.
        if (end == 0) end = Stopwatch.GetTimestamp();
        if (begin == 0) begin = end - ticks;
        RecordRead(begin, end, deadline, ticks, budget, source);
        DiagnosticRow row = new(DiagnosticKind.Callback, frame, end, frames, ticks,
            0, false, 0, 0, 0, 0, false, null, 0, budget, mmcss, deadline, source, 0, 0, true,
            ulong.MaxValue, ulong.MaxValue, false);
        rows.Put(row);
        DebugContext?.Observe(row);
    }

    /// <summary>
    /// Gap and concealment rows go only to the ring, with no immediate debug observation.
    /// </summary>
    public void Gap(GapResult g, long frame)
        => rows.Put(new(DiagnosticKind.Gap, frame, Stopwatch.GetTimestamp(), 0, 0,
            g.Result, false, g.Missing, g.Notified, g.Partial, g.Padding, g.Called, null, 0, 0, 0, 0,
            ReadDeadlineSource.Unknown, 0, 0, true, ulong.MaxValue, ulong.MaxValue, false));

    public void Conceal(long frame, int frames)
        => rows.Put(new(DiagnosticKind.Conceal, frame, Stopwatch.GetTimestamp(), frames, 0,
            0, false, 0, 0, 0, 0, false, null, 0, 0, 0, 0, ReadDeadlineSource.Unknown, 0, 0, true,
            ulong.MaxValue, ulong.MaxValue, false));

    /// <summary>
    /// Locked may be null; such rows neither update per-resource state nor count as a loss.
    /// </summary>
    public void NativeWindLock(long frame, bool locked, ulong resource,
        int reason, ulong family = 0, ulong dropped = 0, bool frameKnown = true,
        ulong inputFrame = ulong.MaxValue, ulong nativeSequence = ulong.MaxValue, bool syntheticEvent = false)
    {
        DiagnosticRow row = new(DiagnosticKind.WindLock, frame, Stopwatch.GetTimestamp(), 0,
            0, reason, false, 0, 0, 0, 0, false, locked, resource, 0, 0,
            0, ReadDeadlineSource.Unknown, family, dropped, frameKnown, inputFrame, nativeSequence, syntheticEvent);
        rows.Put(row);
        DebugContext?.Observe(row);
    }

    /// <summary>
    /// Storage errors are caught and recorded here, so callers on any thread are not interrupted by
    /// I/O failures.
    /// </summary>
    public void Flush(HostProjection? projection = null)
    {
        lock (writerGate)
        {
            try
            {
                FlushCore(projection);
            }
            catch (Exception ex) { storageFailure = ex.GetType().Name; StateReadDiagnostics.Record("ProductionDiagnostics.Flush", ex); }
        }
    }

    void FlushCore(HostProjection? projection)
    {
        if (disposed) return;
        // The latest non-null projection is remembered so later flushes without one still fill the
        // summary.
        if (projection is not null) lastProjection = projection;
        projection ??= lastProjection;
        while (rows.Take(out DiagnosticRow row))
        {
            BetaDebugTriageSession? triage = DebugTriageSession;
            if (triage is not null) DebugContext?.Supply(triage, row);
            if (row.Kind == DiagnosticKind.Block) blocks++;
            if (row.Kind == DiagnosticKind.Callback) callbacks++;
            // Counts as a loss only when this resource was last seen locked and this row reports
            // exactly false.
            bool lockLoss = row.Kind == DiagnosticKind.WindLock && resourceLocks.TryGetValue(row.Resource, out bool oldLocked) &&
                oldLocked && row.Locked == false;
            if (row.Kind == DiagnosticKind.WindLock)
            {
                previousLock = row.Locked;
                if (row.Locked is bool resourceLocked) resourceLocks[row.Resource] = resourceLocked;
            }
            if (lockLoss) losses++;
            // Counters above stay current after a storage failure; only writing stops.
            if (storageFailure is not null) continue;
            ResetJson();
            JsonSerializer.Serialize(json, row, DiagnosticRowJson.Default.DiagnosticRow);
            json.Flush();
            // One extra byte for the newline that WriteLine appends.
            int encoded = buffer.WrittenCount + 1;
            // A row that would pass the cap is skipped and marks the output truncated; a smaller
            // later row may still fit.
            if (bytes + encoded <= MaxBytes)
            {
                // Files open on first use with CreateNew, so a file left in the folder makes Open
                // throw and Flush records a storage failure.
                events ??= Open("events.jsonl");
                WriteLine(events);
                bytes += encoded;
            } else truncated = true;
            // Incidents are lock losses, any gap, negative results, blocks taking at least 20 ms,
            // and callbacks over budget or finishing after their deadline, since a callback row's
            // timestamp is its completion time.
            bool incident = lockLoss || row.Kind == DiagnosticKind.Gap || row.Result < 0 ||
                (row.Kind == DiagnosticKind.Block && Calmenex.AudioClock.Ms(row.Ticks) >= 20.0) ||
                (row.Kind == DiagnosticKind.Callback &&
                    (Calmenex.AudioClock.Ms(row.Ticks) > row.BudgetMs || (row.DeadlineQpc > 0 && row.Timestamp > row.DeadlineQpc)));
            if (incident)
            {
                if (incidentBytes + encoded <= MaxBytes)
                {
                    incidents ??= Open("incidents.jsonl");
                    WriteLine(incidents);
                    incidentBytes += encoded;
                } else truncated = true;
            }
            if (lockLoss)
            {
                if (lossBytes + encoded <= MaxBytes)
                {
                    lockLosses ??= Open("wind-losses.jsonl");
                    WriteLine(lockLosses);
                    lossBytes += encoded;
                }
                else truncated = true;
            }
        }
        BetaDebugTriageSession? latest = DebugTriageSession;
        if (latest is not null) DebugContext?.Projection(latest, projection, rows.Dropped);
        if (storageFailure is not null) return;
        events?.Flush();
        incidents?.Flush();
        lockLosses?.Flush();
        ResetJson();
        JsonSerializer.Serialize(json, new DiagnosticSummary(blocks, callbacks, losses,
            rows.Dropped, truncated, projection?.Authorization, projection?.RequestedFlags,
            projection?.ControlsApplied, previousLock is not null ||
            (projection?.WindDiagnosticsAvailable ?? false) || projection?.WindLocked is not null,
            false, Stopwatch.Frequency, Calmenex.AudioClock.Origin,
            Calmenex.AudioClock.UtcOrigin,
            projection?.Recognition, projection?.AppliedControlSequence, projection?.OwnerStateDrops,
            projection?.NativeEventDrops, ReadTelemetry()), DiagnosticSummaryJson.Default.DiagnosticSummary);
        json.Flush();
        // The summary is recreated on every flush, so it always holds the totals at the latest
        // flush.
        using var summary = new FileStream(summaryPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        summary.Write(buffer.WrittenSpan);
    }

    /// <summary>
    /// The buffer is shared by every row and the summary, so it must be emptied first for
    /// WrittenCount and WrittenSpan to cover only the next value.
    /// </summary>
    void ResetJson()
    {
        buffer.Clear();
        json.Reset(buffer);
    }

    void WriteLine(FileStream stream)
    {
        stream.Write(buffer.WrittenSpan);
        stream.WriteByte((byte)'\n');
    }

    FileStream Open(string name) => new(Path.Combine(folder, name), FileMode.CreateNew,
        FileAccess.Write, FileShare.Read);

    public void Dispose()
    {
        lock (writerGate)
        {
            if (disposed) return;
            try
            {
                // A last flush runs before the streams close; disposing each resource in its own
                // try keeps one failure from leaving the others open.
                Flush();
            }
            finally
            {
                disposed = true;
                foreach (IDisposable? value in new IDisposable?[] { events, incidents, lockLosses, json })
                {
                    try { value?.Dispose(); } catch (Exception ex) { StateReadDiagnostics.Record("ProductionDiagnostics.Dispose", ex); }
                }
            }
        }
    }
}
