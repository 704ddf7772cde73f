/*
 * Mixes a delayed copy of interleaved stereo input with the output of a native DSP stage, which is
 * either a NativeDsp loaded here or a NativeLease handed in, and crossfades between the two.
 * Process cuts the input into blocks of at most 384 frames. Each block goes through a delay line
 * sized to the stage's latency, so dry and wet samples line up, before the mix factor ramps toward
 * 1 or 0. State changes, native errors and wind events go into bounded queues that Drain empties
 * into a log. A native error sets faulted, and nothing here clears it.
 */
using System.Diagnostics;
using Calmenex.PublicApi;

namespace Calmenex;

internal sealed class AudioProcessor : IDisposable
{
    private readonly NativeDsp? native;
    private readonly NativeLease? authorized;
    private readonly Action? releaseAuthorized;
    private readonly bool nativeAuthorityPath;
    public readonly string Session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Ring of LatencyFrames stereo frames; reading the cursor before overwriting it yields the
    /// sample from exactly LatencyFrames frames earlier (432 by default).
    /// </summary>
    private readonly float[] delay;
    /// <summary>
    /// 768 floats hold 384 interleaved stereo frames, the block cap used in Process.
    /// </summary>
    private readonly float[] input = new float[768];
    private readonly float[] wet = new float[768];
    private readonly float[] raw = new float[768];
    private readonly Spsc<Engine.ProductAbi.WindEvent> nativeEvents = new(512);
    private readonly Spsc<RtEvent> events = new(512);
    private Func<bool> allowed;
    private int requested;
    /// <summary>
    /// Low three flag bits select effects; bit value 8 enables processing.
    /// </summary>
    private int activeEffects = 2;
    private int cursor;
    private int faulted;
    private bool effectTransition;
    /// <summary>
    /// Share of the generated signal added to the dry signal, from 0 to 1.
    /// </summary>
    private double mix;
    private double lastL;
    private double lastR;
    private long frame;
    private long worstCallback;
    private long callbacks;
    private long quarantined;
    /// <summary>
    /// Starts outside the 0..15 range of allState so the first block always logs a state event.
    /// </summary>
    private int previousState = -1;

    public AudioProcessor(Func<bool> allowed, string? assets = null)
    {
        // Reading Origin fixes the clock origin now instead of on the first audio callback.
        this.allowed = allowed; _ = AudioClock.Origin;
        native = NativeDsp.TryLoadValidated(out string? error, assets); LoadFailure = error; LatencyFrames = native?.LatencyFrames ?? 432; delay = new float[LatencyFrames * 2];
    }

    public AudioProcessor(NativeLease lease, Action release, string failure)
    {
        // Approval is bypassed on this path, so allowed is never consulted; the checked cast
        // throws if the lease latency exceeds int.
        nativeAuthorityPath = true; authorized = lease; releaseAuthorized = release; allowed = () => false; _ = AudioClock.Origin; LoadFailure = failure; LatencyFrames = checked((int)(lease?.LatencyFrames ?? 432)); delay = new float[LatencyFrames * 2];
    }
    public string? LoadFailure { get; }
    public int LatencyFrames { get; }
    public long Frame => Interlocked.Read(ref frame);
    public double Mix => mix;
    public bool Available => (native is not null || authorized is not null) && Volatile.Read(ref faulted) == 0;
    public Func<bool> Allowed { set => Volatile.Write(ref allowed, value); }

    public void SetFlags(uint flags) => Volatile.Write(ref requested, (int)flags & 15);

    public void Process(float[] source, float[] destination, int count, bool offlineWait = false)
    {
        // count is in floats and must be even because samples are interleaved stereo pairs.
        if (count <= 0 || (count & 1) != 0 || count > source.Length || count > destination.Length)
            throw new ArgumentOutOfRangeException(nameof(count));
        for (int offset = 0; offset < count;)
        {
            uint flags = (uint)Volatile.Read(ref requested);
            // A throwing permission callback counts as denial and does not escape onto the audio
            // thread.
            bool approved; try { approved = nativeAuthorityPath || Volatile.Read(ref allowed).Invoke(); } catch { approved = false; }
            bool enabled = approved && (flags & 8u) != 0 && Available;
            uint requestedEffects = flags & 7u;
            // Effects switch only once mix has reached 0; while mix is above 0 and processing is
            // enabled, the switch waits and the faster 480-frame fade is used.
            if ((int)requestedEffects != activeEffects && mix <= 0)
            {
                activeEffects = (int)requestedEffects;
                if (Available) { if (authorized is not null) authorized.SetFlags(requestedEffects | 8u); else native!.Configure(requestedEffects); }
            }
            else if ((int)requestedEffects != activeEffects && mix > 0 && enabled)
                effectTransition = true;
            bool stable = (int)requestedEffects == activeEffects; double target = enabled && stable ? 1.0 : 0.0;
            double duration = effectTransition && enabled ? 480.0 : 960.0;
            int frames = Math.Min(384, (count - offset) / 2);
            // While fading out for a pending switch, the block ends where mix reaches 0, e.g. mix
            // 0.5 with duration 480 gives 240 frames; the 1e-8 keeps rounding from adding a frame.
            if (!stable && mix > 0) frames = Math.Min(frames, Math.Max(1, (int)Math.Ceiling(mix * duration - 1e-8)));
            for (int i = 0; i < frames * 2; i++) input[i] = source[offset + i];
            for (int i = 0; i < frames * 2; i++)
            {
                // Non-finite samples enter the delay line as 0, so raw never carries NaN or
                // infinity.
                raw[i] = delay[cursor]; delay[cursor] = float.IsFinite(input[i]) ? input[i] : 0; cursor = (cursor + 1) % delay.Length;
            }
            if (Available)
            {
                int code;
                try
                {
                    if (authorized is not null)
                    {
                        authorized.SetFlags((uint)(activeEffects | 8));
                        code = authorized.Process(input, wet, frames);
                    }
                    else
                    {
                    code = native!.Run(input, wet, frames * 2);
                    // Native wind events are collected only after a successful run.
                    if (code >= 0) while (native.TryReadEvent(out var windEvent)) nativeEvents.Put(windEvent);
                    }
                    // A positive code is counted as quarantined, but the block is still used as
                    // wet output.
                    if (code > 0) Interlocked.Increment(ref quarantined);
                }
                catch { code = -1; }
                // A negative code or an exception makes Available false from now on and forces the
                // mix to fade out.
                if (code < 0) { Volatile.Write(ref faulted, 1); events.Put(new RtEvent("dsp_error", Frame, Stopwatch.GetTimestamp(), code)); target = 0; }
            }
            {
                // On the lease path Extra is -1 because approval was not checked.
                int allState = (enabled ? 8 : 0) | activeEffects;
                if (allState != previousState) 
                { previousState = allState; events.Put(new RtEvent(nativeAuthorityPath ? "processing_requested" : "processing_state", Frame, Stopwatch.GetTimestamp(), allState, nativeAuthorityPath ? -1 : approved ? 1 : 0)); }
            }
            for (int f = 0; f < frames * 2; f += 2)
            {
                // Step size is 1/duration per frame; snapping within 1e-12 makes the exact mix ==
                // 0 and mix == 1 tests reliable.
                mix += Math.Clamp(target - mix, -1.0 / duration, 1.0 / duration); if (Math.Abs(mix - target) < .000000000001) mix = target;
                for (int ch = 0; ch < 2; ch++)
                    {
                    // generated is what the native stage added (wet minus delayed dry); when the
                    // stage is unavailable, the last difference decays by 0.98 per frame, e.g.
                    // 0.5, 0.49, 0.4802.
                    double generated = Available ? wet[f + ch] - raw[f + ch] : (ch == 0 ? lastL : lastR) * .98;
                    if (ch == 0) lastL = generated; else lastR = generated;
                    // On the lease path, dry passes through untouched when mix is 0, the stage is
                    // down, or wet is bit-identical to dry; otherwise the sum is clamped just
                    // inside ±1.
                    destination[offset + f + ch] = nativeAuthorityPath && (mix == 0 || !Available || BitConverter.SingleToInt32Bits(wet[f + ch]) == BitConverter.SingleToInt32Bits(raw[f + ch]))
                        ? raw[f + ch]
                        : (float)Math.Clamp(raw[f + ch] + mix * generated, -0.999999, 0.999999);
                }
            }
            if (mix == 1 || !enabled) effectTransition = false;
            Interlocked.Add(ref frame, frames); offset += frames * 2;
            if (offlineWait && Available && native is not null) native.OfflineWait();
        }
    }

    public void CallbackCompleted(long ticks)
    {
        Interlocked.Increment(ref callbacks); long old;
        // Lock-free maximum: retries the compare-exchange until the stored worst value is at least
        // ticks.
        do { old = Interlocked.Read(ref worstCallback); if (ticks <= old) break; } while (Interlocked.CompareExchange(ref worstCallback, ticks, old) != old);
    }

    public void Drain(AudioLog log)
    {
        while (nativeEvents.Take(out var windEvent)) log.Event("wind_lock", $"session={Session} sequence={windEvent.Sequence} inputFrame={windEvent.InputFrame} locked={windEvent.Locked} reason={windEvent.Reason}");
        while (events.Take(out var item)) log.Event(item.Kind, $"session={Session} frame={item.InputFrame} utc={AudioClock.Utc(item.Timestamp):O} value={item.Value} allowed={item.Extra}");
        // The worst value resets on each drain, so each interval reports the maximum since the
        // last one, while callbacks stays cumulative.
        long worst = Interlocked.Exchange(ref worstCallback, 0);
        if (worst > 0) log.Event("audio_interval", $"session={Session} frame={Frame} callbacks={Interlocked.Read(ref callbacks)} worstCallbackMs={AudioClock.Ms(worst):F4} quarantined={Interlocked.Read(ref quarantined)} eventDrops={events.Dropped + nativeEvents.Dropped} logDrops={log.Dropped}");
    }
    public void Dispose() { native?.Dispose(); releaseAuthorized?.Invoke(); }
}
