/*
 * Copies audio and diagnostic metadata from callers into a fixed ring of 4096 reusable slots, and
 * a single background task drains that ring into a JSON-lines timeline and a rewritten status.json
 * summary. Audio and Event fill the slot at the write counter and then publish it by advancing
 * write. The worker retires up to 256 slots per pass under the writer lock, hands each to the
 * triage object and to the local counters, and then advances read. When the ring is full, the
 * record is counted as dropped instead of blocking the caller. FlushAsync, SnapshotAsync and
 * DisposeAsync synchronise with the worker through barriers and the stopping flag.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calmenex.BetaDebug;

namespace Calmenex.Engine;

/// <summary>Always-on, fixed-size recovery metadata; copies no audio.</summary>
internal sealed class BetaAutomaticDiagnostics : IAsyncDisposable
{
    /// <summary>
    /// Snapshot spacing in frames: after a snapshot at end frame N, the next one waits until the
    /// end frame reaches N + 48,000.
    /// </summary>
    private const int Rate = 48_000;
    /// <summary>
    /// Timeline byte quota of 8 MiB (8,388,608 bytes); lines that would pass it are skipped and
    /// truncated is set.
    /// </summary>
    const long TextBytes = 8L * 1024 * 1024;
    /// <summary>
    /// read and write are ever-growing counters taken modulo this length, so the ring is full when
    /// they differ by 4096.
    /// </summary>
    private readonly Slot[] slots = new Slot[4096];
    private readonly ConcurrentQueue<Barrier> barriers = new();
    private readonly Task worker;
    private readonly object writer = new();
    /// <summary>
    /// Count of slots the worker has retired; only Work advances it.
    /// </summary>
    private long read;
    private long write;
    /// <summary>
    /// Records refused because the ring was full; reported as diagnostic_backpressure.
    /// </summary>
    private long dropped;
    private long textBytes;
    private long frames;
    private long endFrame;
    /// <summary>
    /// Starts at 0, so the first audio block always produces a recovery snapshot.
    /// </summary>
    private long nextSnapshot;
    private long slow;
    /// <summary>
    /// Last known lock state per resource, used to count a drop from locked to unlocked as a loss.
    /// </summary>
    private readonly Dictionary<ulong, bool> locks = new();
    private long losses;
    private long callbacks;
    private long overruns;
    private long worstTicks;
    /// <summary>
    /// Starting at uint.MaxValue makes the first audio block write an adopted_control line unless
    /// its own values are uint.MaxValue.
    /// </summary>
    private uint sequence = uint.MaxValue;
    private uint flags = uint.MaxValue;
    private int disposed;
    private volatile bool stopping;
    private bool truncated;
    private volatile string? error;
    private StreamWriter? timeline;
    private readonly string folder;
    private readonly BetaDebugTriage triage;
    private BetaDebugTriageSession? currentSession;
    private object? pageFaults;

    /// <summary>
    /// If the folder cannot be created, error is set and the worker started below returns at once
    /// without opening a timeline.
    /// </summary>
    public BetaAutomaticDiagnostics(string path, BetaDebugTriage triage, bool writable = true)
    {
        this.triage = triage;
        folder = path;
        if (writable)
        {
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) { writable = false; error = "automatic_diagnostics_" + ex.GetType().Name; }
        }
        if (!writable && error == null) error = "automatic_diagnostics_storage_unavailable";
        for (int i = 0; i < slots.Length; i++) slots[i] = new Slot();
        worker = Task.Run(Work);
    }

    internal void BeginStream(BetaDebugTriageSession session) =>
        Volatile.Write(ref currentSession, session);
    internal JsonObject TriageSnapshot(BetaDebugFaultSamples faults)
    {
        // Holding the writer lock keeps the worker from updating triage state while the snapshot
        // is built.
        lock (writer) return triage.Snapshot(Volatile.Read(ref currentSession), faults,
            Interlocked.Read(ref dropped), truncated, error);
    }

    /// <summary>
    /// Returns the slot at write without advancing it, e.g. read 10 and write 4106 means 4096
    /// unretired slots, so the record is dropped.
    /// </summary>
    private Slot? Reserve()
    {
        long w = write;
        if (w - Volatile.Read(ref read) >= slots.Length)
        {
            Interlocked.Increment(ref dropped);
            return null;
        }
        return slots[w % slots.Length];
    }

    /// <summary>
    /// Advancing write only after the slot is filled keeps the worker from reading a half-written
    /// slot.
    /// </summary>
    private void Publish() => Volatile.Write(ref write, write + 1);

    internal void Audio(in BetaAudioMetadata metadata, in BetaOwnerState state)
    {
        if (stopping) return;
        var slot = Reserve();
        if (slot == null) return;
        slot.Audio = true;
        slot.Meta = metadata;
        slot.State = state;
        slot.Session = Volatile.Read(ref currentSession);
        Publish();
    }

    /// <summary>
    /// With one row, the same row feeds both the timeline and the triage object.
    /// </summary>
    internal void Event(in DiagnosticRow row)
        => Event(row, row);

    internal void Event(in DiagnosticRow row, in DiagnosticRow nativeRow)
    {
        if (stopping) return;
        var slot = Reserve();
        if (slot == null) return;
        slot.Audio = false;
        slot.Event = row;
        slot.NativeEvent = nativeRow;
        slot.Session = Volatile.Read(ref currentSession);
        Publish();
    }

    /// <summary>Waits for the background writer to retire prior records.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Fails at once when storage was unavailable or the worker has ended, since no barrier
        // would ever be completed.
        if (error != null || worker.IsCompleted)
            throw new IOException(error ?? "diagnostic worker stopped");
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The barrier completes once read reaches the write count seen here, i.e. every slot
        // published before this call is retired.
        barriers.Enqueue(new Barrier(Volatile.Read(ref write), completion));
        // The worker may have finished and drained the barrier queue just before the enqueue, so
        // this barrier is failed here instead of waiting forever.
        if (worker.IsCompleted)
            completion.TrySetException(new IOException(error ?? "diagnostic worker stopped"));
        await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task Work()
    {
        try
        {
            if (error != null) return;
            // CreateNew throws if a timeline already exists in the folder; that exception ends the
            // worker with an error.
            timeline = new StreamWriter(new FileStream(
                Path.Combine(folder, "startup-recovery.jsonl"), FileMode.CreateNew,
                FileAccess.Write, FileShare.Read));
            // After stopping is set, the loop keeps running until every published slot is retired.
            while (!stopping || read < Volatile.Read(ref write))
            {
                int i = 0;
                // Batches of at most 256 let pending barriers be checked between batches during
                // heavy traffic.
                for (; i < 256 && read < Volatile.Read(ref write); i++)
                {
                    var slot = slots[read % slots.Length];
                    lock (writer)
                    {
                        if (slot.Audio)
                        {
                            triage.Audio(slot.Session, slot.Meta, slot.State);
                            ConsumeAudio(slot);
                        }
                        else { triage.Event(slot.Session, slot.NativeEvent); ConsumeEvent(slot.Event); }
                    }
                    // read moves only after the slot is consumed, so Reserve cannot hand this slot
                    // out again while it is being read.
                    Volatile.Write(ref read, read + 1);
                }
                // Only the head barrier is examined, so completion stops at the first barrier
                // whose target is not yet reached.
                while (barriers.TryPeek(out Barrier barrier) && read >= barrier.Target)
                {
                    lock (writer) { timeline!.Flush(); WriteStatus(); }
                    barriers.TryDequeue(out _);
                    barrier.Completion.TrySetResult();
                }
                // Sleeps 5 ms only when the pass found no slots to retire.
                if (i == 0) await Task.Delay(5).ConfigureAwait(false);
            }
            lock (writer) { timeline!.Flush(); WriteStatus(); }
        }
        catch (Exception ex)
        {
            // Any failure stops draining; the status file is rewritten so it carries the error
            // name.
            error = "automatic_diagnostics_" + ex.GetType().Name;
            try { lock (writer) WriteStatus(); } catch { }
        }
        finally
        {
            try { timeline?.Dispose(); }
            catch (Exception ex) { error ??= "automatic_diagnostics_" + ex.GetType().Name; }
            // Barriers still waiting are failed so FlushAsync callers do not hang after the worker
            // ends.
            while (barriers.TryDequeue(out Barrier barrier))
                barrier.Completion.TrySetException(new IOException(error ?? "diagnostic worker stopped"));
        }
    }

    private void ConsumeAudio(Slot slot)
    {
        var a = slot.Meta;
        endFrame = a.OutputStartFrame + a.Frames;
        if (sequence != a.AdoptedControlSequence || flags != a.EffectiveFlags)
        {
            Line(new { kind = "adopted_control", frame = a.OutputStartFrame,
                sequence = a.AdoptedControlSequence, flags = a.EffectiveFlags });
            sequence = a.AdoptedControlSequence; flags = a.EffectiveFlags;
        }
        // Example: end frame 48,480 passes nextSnapshot 0, so a snapshot is written and the next
        // one waits for frame 96,480.
        if (endFrame >= nextSnapshot)
        {
            nextSnapshot = endFrame + Rate;
            var s = slot.State;
            Line(new {
                kind = "recovery_snapshot", frame = endFrame,
                captured_recv_ts = Stopwatch.GetTimestamp(), callbacks, overruns,
                worst_ms = AudioClock.Ms(worstTicks), adopted_control_sequence = a.AdoptedControlSequence,
                effective_flags = a.EffectiveFlags,
                wind_known = s.WindKnown, wind_resource = s.WindKnown ? s.Resource : (ulong?)null,
                wind_family = s.WindKnown ? s.Family : (ulong?)null, wind_lock = s.WindKnown ? s.Locked : (bool?)null,
                wind_confidence = s.WindKnown ? s.Confidence : (float?)null, wind_wet = s.WindKnown ? s.Wet : (float?)null,
                cancellation_input_frame = s.FirstCancelInput == ulong.MaxValue ? (ulong?)null : s.FirstCancelInput,
                cancellation_output_frame = s.FirstCancelOutput == ulong.MaxValue ? (ulong?)null : s.FirstCancelOutput
            });
        }
        frames += a.Frames;
    }

    private void ConsumeEvent(DiagnosticRow row)
    {
        // A block counts as late at 20 ms or more; a callback counts as late when it runs past its
        // budget or, when a deadline is set, finishes after it.
        bool deadline = (row.Kind == DiagnosticKind.Block && AudioClock.Ms(row.Ticks) >= 20) ||
            (row.Kind == DiagnosticKind.Callback &&
            (AudioClock.Ms(row.Ticks) > row.BudgetMs || (row.DeadlineQpc > 0 && row.Timestamp > row.DeadlineQpc)));
        // Lock invalidation and explicit callback gaps are always recorded.
        bool faultCorrelation = row.Kind is DiagnosticKind.Gap or DiagnosticKind.WindLock;
        if (faultCorrelation || row.Result < 0 || deadline)
            Line(new { kind = row.Kind.ToString(), ev = row });
        if (row.Kind == DiagnosticKind.Gap)
        {
            // A called gap forgets all lock states, so an unlock seen after the gap is not counted
            // as a loss.
            if (row.Called) locks.Clear();
            return;
        }
        if (row.Kind == DiagnosticKind.WindLock)
        {
            if (row.Locked.HasValue)
            {
                bool had = locks.TryGetValue(row.Resource, out bool was);
                locks[row.Resource] = row.Locked.Value;
                // A loss needs a resource already recorded as locked that now reports unlocked; a
                // first sighting as unlocked counts nothing.
                if (had && was && !row.Locked.Value) losses++;
            }
            return;
        }
        if (row.Kind == DiagnosticKind.Callback)
        {
            callbacks++; worstTicks = Math.Max(worstTicks, row.Ticks);
            if (AudioClock.Ms(row.Ticks) > row.BudgetMs) overruns++;
        }
        // Gap and WindLock rows have already returned, so only late blocks and callbacks reach
        // this count.
        if (deadline) slow++;
    }

    private void Line(object value)
    {
        string json = JsonSerializer.Serialize(value);
        // The extra byte accounts for the line terminator in the quota.
        int bytes = Encoding.UTF8.GetByteCount(json) + 1;
        // The oversized line is skipped whole and textBytes is not raised, so a later, shorter
        // line can still fit.
        if (textBytes + bytes > TextBytes) { truncated = true; return; }
        timeline!.WriteLine(json); textBytes += bytes;
    }

    private void WriteStatus()
    {
        // status.json is replaced entirely each time, from the current Summary.
        File.WriteAllBytes(Path.Combine(folder, "status.json"),
            JsonSerializer.SerializeToUtf8Bytes(Summary()));
    }

    internal object Summary()
    {
        // The lock is re-entrant, so WriteStatus can call this while the worker already holds it.
        lock (writer)
            return new
            {
                schema = "calmenex.beta-auto.v1", timing = Volatile.Read(ref currentSession)?.ReadDiagnostics?.ReadTelemetry(),
                frames, callbacks, overruns, worst_ms = AudioClock.Ms(worstTicks),
                successful_slow_events = slow, detected_wind_losses = losses, diagnostic_backpressure = Interlocked.Read(ref dropped),
                active_quota_omissions = 0, reservation_omissions = 0, output_fault = false, full_capacity = false,
                bytes = textBytes,
                quota_bytes = TextBytes, truncated, error,
                storage_scope = "metadata and timing events only; no PCM or audio history; quota/queue omissions explicit; earlier DSP state unknown",
                pageFaults, pageFaultsAgeAccounted = false
            };
    }

    /// <summary>Copies only bounded metadata. One barrier orders queue retirement, file bytes and copies.</summary>
    public async Task<string[]> SnapshotAsync(string destination, CancellationToken ct)
    {
        // Flushing first means the copies include every record published before this call.
        await FlushAsync(ct).ConfigureAwait(false);
        // Holding the writer lock keeps the worker from writing either file while they are copied.
        lock (writer)
        {
            Directory.CreateDirectory(destination);
            string[] names = { "status.json", "startup-recovery.jsonl" };
            foreach (var name in names)
            {
                string source = Path.Combine(folder, name);
                BetaDebugFiles.EnsureNoLinks(source);
                using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), output = new(Path.Combine(destination, name), FileMode.CreateNew);
                input.CopyTo(output);
            }
            return names;
        }
    }

    internal void SetPageFaults(object value)
    {
        lock (writer) pageFaults = value;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call stops and awaits the worker; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stopping = true;
        await worker.ConfigureAwait(false);
    }

    /// <summary>
    /// Audio tells which fields belong to the current record; the others keep values from earlier
    /// use of the slot.
    /// </summary>
    private sealed class Slot
    {
        public BetaAudioMetadata Meta;
        public BetaOwnerState State;
        public DiagnosticRow Event;
        public DiagnosticRow NativeEvent;
        public BetaDebugTriageSession? Session;
        public bool Audio;
    }

    /// <summary>A completion ordered after every earlier queue slot and file write.</summary>
    private readonly record struct Barrier(
        long Target, TaskCompletionSource Completion);
}
