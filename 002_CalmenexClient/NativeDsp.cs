using System.Diagnostics;
using Calmenex.Engine;
using Calmenex.Installation;

namespace Calmenex;

/// <summary>Compatibility DSP on the maker's host (calmenex_host.dll) from the pinned local package; effects and licence stay the host's.</summary>
internal sealed class NativeDsp : IDisposable
{
    private readonly NativeHost host;
    private long origin, frames;
    private NativeDsp(NativeHost host) => this.host = host;

    internal static NativeDsp? TryLoadValidated(out string? error, string? assets)
    {
        error = null; NativeHost? host = null;
        try
        {
            if (assets is null) throw new InvalidOperationException("Native assets are not configured.");
            var package = new ClientPackage(assets, ClientPackage.Resource("c10-package.json"));
            host = new NativeHost(package.HostManifest(), package.LoadReferences());
            // The host's default steps (caps DefaultEnhancement/DefaultLoud = 2); Configure(uint) selects among them.
            if (!host.Configure(new(true, true, BoostStep.Plus6, ProtectionStep.Medium)).Submitted) throw new InvalidDataException("Native controls rejected.");
            return new(host);
        }
        catch (Exception e) { host?.Dispose(); error = e.Message; return null; }
    }

    internal int LatencyFrames => host.LatencyFrames;
    /// <summary>
    /// Bit 8u is always ORed into the caller's effects, so no call to Configure can clear it.
    /// </summary>
    internal void Configure(uint effects) => host.SetFlags(effects | 8u);
    internal int Run(float[] input, float[] output, int samples)
    {
        // The wall-clock origin is taken at the first processed block, so offline pacing starts
        // with the audio rather than at load.
        if (origin == 0) origin = Stopwatch.GetTimestamp();
        // samples is halved before it reaches the host, so one frame is two floats: 960 floats go
        // in as 480 frames.
        int rc = host.Process(input, output, samples / 2);
        // Only blocks the host accepted advance the frame count, so a failed block adds no wait in
        // OfflineWait.
        if (rc >= 0) frames += samples / 2;
        return rc;
    }
    internal bool TryReadEvent(out ProductAbi.WindEvent value) => host.TryTakeWindEvent(out value);
    /// <summary>Offline rendering waits for the wall clock to reach the audio processed, so the host's time-based recognition runs at live pace.</summary>
    internal void OfflineWait()
    {
        // The 48000 is frames per second, so 96000 processed frames are due 2 s after origin. A
        // zero or negative wait means the wall clock is already ahead and no sleep happens.
        long wait = origin + frames * Stopwatch.Frequency / 48000 - Stopwatch.GetTimestamp();
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait / (double)Stopwatch.Frequency));
    }
    /// <summary>
    /// The host is told audio stopped before it is disposed.
    /// </summary>
    public void Dispose() { host.AudioStopped(); host.Dispose(); }
}
