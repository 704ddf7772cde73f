// Stands in for the maker's native engine host (NativeHost over calmenex_host.dll, ep_host_*), which is not on these
// machines. Like the host without an accepted lease it plays the original sound delayed by its 432-frame latency,
// takes controls without ever adopting them, and reports no authorization. It grants no effect and no licence.
using Calmenex.Engine;

namespace Calmenex.Stubs;

internal sealed class HostAudioStandIn : IHostAudio
{
    const int Block = 384;
    readonly float[] delay = new float[432 * 2];
    readonly ProductControlPublisher controls = new(_ => 0); // accepted for adoption, never adopted without a lease
    ControlReceipt receipt;
    int cursor, disposed, stopped;
    long processed;

    public int LatencyFrames => delay.Length / 2;
    public int Process(float[] input, float[] output, int frames)
    {
        if (frames is < 1 or > 4096 || input.Length < frames * 2 || output.Length < frames * 2) throw new ArgumentOutOfRangeException(nameof(frames));
        Alive();
        if (Volatile.Read(ref stopped) != 0) throw new InvalidOperationException("Audio already joined.");
        for (int i = 0; i < frames * 2; i++)
        {
            output[i] = delay[cursor]; delay[cursor] = input[i]; cursor = (cursor + 1) % delay.Length;
        }
        processed += frames;
        return 0;
    }
    /// <summary>Frames of the engine's current 384-frame block that are already filled.</summary>
    public uint PartialFrames => (uint)(processed % Block);
    /// <summary>A gap closes the current block; the next input starts a new one.</summary>
    public int NotifyInputGap(ulong frames) { Alive(); processed = 0; return 0; }
    public HostProjection Project() { Alive(); return new(HostState.NoSession, receipt.Requested.DesiredFlags, false, null, receipt.Reason); }
    public ControlReceipt Configure(ProductionControls value) { Alive(); return receipt = controls.Submit(value); }
    public void AudioStopped() => Volatile.Write(ref stopped, 1);
    public void Dispose() => Interlocked.Exchange(ref disposed, 1);
    void Alive() => ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
}
