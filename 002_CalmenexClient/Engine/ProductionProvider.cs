/*
 * Turns a float sample source into a 48 kHz stereo float byte stream for a pull-based audio
 * device. Each Read fills the caller's buffer in chunks of up to 768 samples. For each chunk it
 * takes the first available of: processor padding, pending concealment, or fresh source samples
 * passed through the processor. When the source is dry, it asks the ingress for a capture gap or
 * synthesises one. The start time and frame count of each read are kept, then reported to the
 * diagnostics by CompleteRead, either at the end of Read or later by an external caller.
 */
using System.Buffers.Binary; using System.Diagnostics; using NAudio.Wave; namespace Calmenex.Engine;
internal sealed class ProductionProvider : IWaveProvider {
    private readonly ISampleProvider source; private readonly CaptureIngress ingress; private readonly ProductionProcessor processor; private readonly ProductionDiagnostics diagnostics; private int pendingConceal; private long pendingReadBegin; private int pendingReadFrames;
    public double DevicePeriodMs { get; set; }
    internal bool ExternalReadCompletion { get; set; }
    internal long ReadDeadlineQpc { get; set; }
    internal ReadDeadlineSource DeadlineSource { get; set; }
    public WaveFormat WaveFormat => WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    private readonly float[] input = new float[768], output = new float[768];
    public ProductionProvider(ISampleProvider source, CaptureIngress ingress, ProductionProcessor processor, ProductionDiagnostics diagnostics) { this.source = source; this.ingress = ingress; this.processor = processor; this.diagnostics = diagnostics; }
    internal Type InputSourceType => source.GetType();
    /// <summary>
    /// Zeroing pendingReadBegin makes a second call a no-op, so each read is reported at most once.
    /// Without a device period the budget falls back to frames / 48 ms, e.g. 480 frames give 10 ms.
    /// </summary>
    internal void CompleteRead() { long begin = pendingReadBegin; if (begin == 0) return; long end = Stopwatch.GetTimestamp(); pendingReadBegin = 0; diagnostics.Callback(processor.RenderedFrames, pendingReadFrames, end - begin, DevicePeriodMs > 0 ? DevicePeriodMs : pendingReadFrames / 48.0, AudioThreadRegistration.Current?.Error ?? 0, begin, end, ReadDeadlineQpc, DeadlineSource); }
    /// <summary>
    /// Must run before capture starts: it throws if the ingress already holds data or is ready, or
    /// if a warm read returns samples.
    /// </summary>
    internal void PrepareInput() {
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(typeof(ProductionProvider).GetMethod(nameof(CompleteRead), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.MethodHandle);
        if (ingress.Ready || ingress.BufferedBytes != 0) throw new InvalidOperationException("Prepare before capture.");
        var warmInput = new float[input.Length];
        if (source.Read(warmInput, 0, warmInput.Length) != 0 || ingress.Ready) throw new InvalidOperationException("Expected empty ingress during preparation.");
        if (Read([], 0, 0) != 0) throw new InvalidOperationException("Invalid empty read.");
    }
    /// <summary>
    /// Skipped while padding is still pending so gaps are not stacked; an unknown gap length is
    /// passed as ulong.MaxValue.
    /// </summary>
    private bool CaptureGap() { if (processor.PendingPaddingSamples != 0 || !ingress.TryTakeGap(out var gap)) return false; processor.HandleGap(gap.Unknown ? ulong.MaxValue : gap.Frames); return true; }
    public int Read(byte[] destination, int offset, int count) {
        // Every write must be whole 8-byte stereo float frames; validation and the zero-length
        // return happen outside the try, so they record no timing.
        if (count < 0 || count % 8 != 0 || offset < 0 || offset > destination.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == 0) return 0;
        long begin = Stopwatch.GetTimestamp(); int written = 0;
        try {
        while (written < count) {
            // A gap is only taken once earlier concealment has been fully written.
            if (pendingConceal == 0) CaptureGap();
            // samples counts floats: count 4096 bytes gives 768, then 256 on the next pass.
            int samples = Math.Min(output.Length, (count - written) / 4); int produced = processor.ReadPadding(output, samples);
            if (produced == 0 && pendingConceal > 0) { produced = Math.Min(samples, pendingConceal); processor.Conceal(output, produced); pendingConceal -= produced; }
            else if (produced == 0) {
                produced = source.Read(input, 0, samples);
                if (produced > 0) processor.Process(input, output, produced, false);
                else {
                    if (CaptureGap()) continue;
                    // The part of the chunk not covered by padding is left to concealment, e.g.
                    // 768 samples with Padding 100 leave 568.
                    var result = processor.HandleGap((ulong)samples / 2); pendingConceal = samples - result.Padding * 2;
                    // Loops back so the padding or concealment just queued is written before
                    // anything else.
                    if (processor.PendingPaddingSamples > 0 || pendingConceal > 0) continue;
                    produced = samples; processor.Conceal(output, produced);
                }
            }
            // Each float is written as its raw bits in little-endian order.
            for (int i = 0; i < produced; i++) BinaryPrimitives.WriteInt32LittleEndian(destination.AsSpan(offset + written + i * 4, 4), BitConverter.SingleToInt32Bits(output[i])); written += produced * 4;
        }
        return written;
        } finally { pendingReadBegin = begin; pendingReadFrames = count / 8; if (!ExternalReadCompletion) CompleteRead(); }
    }
}
