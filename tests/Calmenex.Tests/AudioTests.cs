/*
 * Tests drive the audio production chain with an in-memory engine host: interleaved stereo float
 * frames go into CaptureIngress as bytes, ProductionProvider pulls them through
 * ProductionProcessor and the host, and the output is compared with the input shifted by 432
 * frames. Further tests cover capture overflow padded with silence and written as a gap incident,
 * fallback to the delayed dry signal when the host returns an error, RouteSignal's sequence,
 * GameConnection's hold window under a hand-driven clock, and the game identity cache.
 */
using System.Text.Json;
using Calmenex.Engine;
using Calmenex.GameIdentity;
using Calmenex.Presentation;
using Calmenex.Stubs;
using NAudio.Wave;
using Xunit;

namespace Calmenex.Tests;

public class AudioTests
{
    /// <summary>
    /// Each frame is two 32-bit floats, so one frame is 8 bytes; every byte-to-frame division by 8
    /// in this class rests on this format.
    /// </summary>
    static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    /// <summary>The route's production chain as AudioRoute.StartProduction joins it, on the given engine host.</summary>
    sealed class Chain : IDisposable
    {
        internal readonly CaptureIngress Ingress = new(Format);
        /// <summary>
        /// Each chain writes to its own new temporary folder, so the incident file read by the
        /// overflow test holds only that test's records.
        /// </summary>
        internal readonly ProductionDiagnostics Diagnostics = new(Directory.CreateTempSubdirectory("calmenex-audio-").FullName);
        internal readonly ProductionProcessor Processor;
        internal readonly ProductionProvider Provider;
        /// <summary>
        /// The processor is built before the provider, which reads from the ingress as a sample
        /// provider and also gets the ingress itself; preparation runs last, on the finished
        /// pieces.
        /// </summary>
        internal Chain(IHostAudio host)
        {
            Processor = new(host, Diagnostics);
            Provider = new(Ingress.ToSampleProvider(), Ingress, Processor, Diagnostics);
            AudioCallbackPreparation.Prepare(Provider, Processor, host);
        }
        /// <summary>
        /// Returns the frames the ingress did not take: Add's result is divided by 8, so when the
        /// ring is full and 100 frames are offered the method returns 100.
        /// </summary>
        internal int Capture(float[] samples) { var bytes = new byte[samples.Length * 4]; Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length); return Ingress.Add(bytes, 0, bytes.Length) / 8; }
        internal float[] Render(int frames)
        {
            var bytes = new byte[frames * 8]; var result = new float[frames * 2];
            // Each Read asks for at most 3840 bytes (480 frames), and the loop adds whatever each
            // call returns until the whole buffer is filled.
            for (int done = 0; done < bytes.Length;) done += Provider.Read(bytes, done, Math.Min(3840, bytes.Length - done));
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
        }
        /// <summary>
        /// The processor is disposed before the diagnostics it writes to.
        /// </summary>
        public void Dispose() { Processor.Dispose(); Diagnostics.Dispose(); }
    }

    /// <summary>
    /// Sample i of a ramp starting at frame from is (from*2 + i + 1)/100000, so no sample is zero
    /// and consecutive ramps continue each other: Ramp(2, 5) gives 11, 12, 13 and 14 over 100000.
    /// </summary>
    static float[] Ramp(int frames, int from = 0) { var s = new float[frames * 2]; for (int i = 0; i < s.Length; i++) s[i] = (from * 2 + i + 1) / 100000f; return s; }

    static void AssertDelayed(float[] input, float[] output, int latency)
    {
        // With latency 432 the first 864 samples must be exactly zero and output[864] must equal
        // input[0]; every later sample is compared one for one.
        for (int i = 0; i < output.Length; i++) Assert.Equal(i < latency * 2 ? 0f : input[i - latency * 2], output[i]);
    }

    [Fact]
    public void CapturedBlockComesOutUnchangedAfterTheEngineLatency()
    {
        var host = new HostAudioStandIn();
        using var chain = new Chain(host);
        var input = Ramp(2000);
        // 2000 frames fit in the ring, so none are lost.
        Assert.Equal(0, chain.Capture(input));
        AssertDelayed(input, chain.Render(2000), 432);
        // The count includes the 432 leading silent frames, since all 2000 rendered frames pass
        // through the processor.
        Assert.Equal(2000, chain.Processor.RenderedFrames);
        Assert.False(chain.Processor.Faulted);
        Assert.Equal(HostState.NoSession, chain.Processor.Project().Authorization);
        // With no session the host refuses the controls: the receipt is not applied and the
        // projection agrees.
        var receipt = chain.Processor.Configure(new(true, true, BoostStep.Plus12, ProtectionStep.Strong));
        Assert.False(receipt.Applied);
        Assert.False(chain.Processor.Project().ControlsApplied);
    }

    [Fact]
    public void CaptureOverflowIsPaddedInTimeAndRecordedAsAGap()
    {
        using var chain = new Chain(new HostAudioStandIn());
        // The ring's capacity in frames, used to fill it exactly.
        int capacity = chain.Ingress.CapacityBytes / 8;
        var first = Ramp(capacity);
        Assert.Equal(0, chain.Capture(first));
        // The lost frames continue the ramp at frame capacity, so the later expected timeline can
        // place the ramp after them at capacity + 100.
        Assert.Equal(100, chain.Capture(Ramp(100, capacity)));      // the ring is full: these frames are lost
        var after = Ramp(600, capacity + 100);
        var output = chain.Render(capacity);
        // The first render drained the ring, so the 600 frames after the gap fit again.
        Assert.Equal(0, chain.Capture(after));
        output = [.. output, .. chain.Render(100 + 600)];
        // Timeline: the lost 100 frames become 100 frames of silence; everything stays 432 frames late.
        var expected = new float[(capacity + 700) * 2];
        // Frames capacity to capacity + 99 of the expected timeline stay zero, where the lost
        // frames are padded with silence.
        first.CopyTo(expected, 0); after.CopyTo(expected, (capacity + 100) * 2);
        AssertDelayed(expected, output, 432);
        // Flushing first puts the gap record on disk before the file is read.
        chain.Diagnostics.Flush();
        // Each line of incidents.jsonl is one JSON record; only those whose Kind equals the Gap
        // value are kept.
        var gaps = File.ReadAllLines(Path.Combine(chain.Diagnostics.Folder, "incidents.jsonl")).Select(l => JsonDocument.Parse(l).RootElement)
            .Where(r => r.GetProperty("Kind").GetInt32() == (int)DiagnosticKind.Gap).ToArray();
        var gap = Assert.Single(gaps);
        // Missing counts the frames lost and PadFrames the silent frames written in their place;
        // both are 100 here.
        Assert.Equal(100UL, gap.GetProperty("Missing").GetUInt64());
        Assert.Equal(100, gap.GetProperty("PadFrames").GetInt32());
    }

    /// <summary>
    /// Forwards the first goodCalls Process calls to HostAudioStandIn, then fills the output with
    /// 9f and returns -5; the ramp never reaches 9, so any of that output leaking through would
    /// fail the comparison.
    /// </summary>
    sealed class FaultingHost(int goodCalls) : IHostAudio
    {
        readonly HostAudioStandIn inner = new();
        int calls;
        public int LatencyFrames => inner.LatencyFrames;
        public int Process(float[] input, float[] output, int frames)
        {
            if (++calls <= goodCalls) return inner.Process(input, output, frames);
            Array.Fill(output, 9f, 0, frames * 2); return -5;
        }
        public uint PartialFrames => inner.PartialFrames;
        public int NotifyInputGap(ulong frames) => inner.NotifyInputGap(frames);
        public HostProjection Project() => inner.Project();
        public ControlReceipt Configure(ProductionControls value) => inner.Configure(value);
        public void AudioStopped() => inner.AudioStopped();
        public void Dispose() => inner.Dispose();
    }

    [Fact]
    public void EngineFaultFallsBackToTheDelayedDrySignal()
    {
        // Two good calls, then failures: the output still equals the input delayed by 432 frames,
        // so the processor puts the delayed dry signal in place of the host's output.
        using var chain = new Chain(new FaultingHost(2));
        var input = Ramp(3000);
        chain.Capture(input);
        AssertDelayed(input, chain.Render(3000), 432);
        Assert.True(chain.Processor.Faulted);
        var state = chain.Processor.Project();
        Assert.False(state.ControlsApplied);
        Assert.Equal("native_audio_error_or_unconsumed_gap", state.Problem);
    }

    [Fact]
    public void RouteSignalAdvancesOnlyOnSound()
    {
        // A fresh signal starts at sequence 0 and an all-zero block leaves it there.
        var signal = new RouteSignal(Format);
        var silent = new byte[3840];
        signal.Accept(silent, silent.Length);
        Assert.Equal(0, signal.Sequence);
        // Writes 0.25 into byte 3832, the left sample of the last of the 480 frames in the
        // 3840-byte block.
        var sound = (byte[])silent.Clone(); BitConverter.GetBytes(0.25f).CopyTo(sound, 3832);
        signal.Accept(sound, sound.Length - 8);                    // the sound lies outside the accepted count
        Assert.Equal(0, signal.Sequence);
        signal.Accept(sound, sound.Length);
        long heard = signal.Sequence;
        Assert.NotEqual(0, heard);
        // Time passes before the next silent block, which still leaves the sequence at the value
        // set by the sound.
        Thread.Sleep(5);
        signal.Accept(silent, silent.Length);
        Assert.Equal(heard, signal.Sequence);
        // For 16-bit PCM the bytes 0, 0, 1, 0 are a zero left sample and a right sample of 1,
        // which already counts as sound.
        var pcm = new RouteSignal(new WaveFormat(48000, 16, 2));
        pcm.Accept([0, 0, 1, 0], 4);
        Assert.NotEqual(0, pcm.Sequence);
    }

    /// <summary>
    /// A frequency of 1000 makes one timestamp unit a millisecond, so adding 29_000 to Now moves
    /// the clock 29 seconds.
    /// </summary>
    sealed class ManualClock : TimeProvider
    {
        internal long Now = 1;
        public override long TimestampFrequency => 1000;
        public override long GetTimestamp() => Now;
    }

    [Fact]
    public void GameConnectionHoldsForThirtySecondsAfterTheLastWitness()
    {
        var clock = new ManualClock();
        var connection = new GameConnection(clock);
        // The playing flag fills three of the evidence fields; sequence is the capture sequence
        // the hold is renewed by.
        GameConnectionEvidence Evidence(bool playing, long sequence) => new(true, true, true, true, playing, playing, playing, false, sequence, TimeSpan.Zero);
        Assert.True(connection.Observe(Evidence(true, 10)));
        clock.Now += 29_000;
        Assert.True(connection.Observe(Evidence(false, 10)));
        Assert.True(connection.Observe(Evidence(true, 10)));         // the same capture sequence does not renew the hold
        // Now 31 seconds have passed since sequence 10 was first witnessed, so the same sequence
        // no longer holds the connection, while a new sequence 11 renews it.
        clock.Now += 2_000;
        Assert.False(connection.Observe(Evidence(true, 10)));
        Assert.True(connection.Observe(Evidence(true, 11)));
        // Losing the headphone ends the connection at once, whatever the sequence.
        Assert.False(connection.Observe(Evidence(true, 11) with { HeadphoneConnected = false }));
        Assert.False(connection.Connected);
    }

    [Fact]
    public async Task GameSessionIsVerifiedOnlyBySignedTencentImage()
    {
        string game = typeof(AudioTests).Assembly.Location, other = typeof(object).Assembly.Location;
        // Only the test assembly's path resolves to the expected publisher; pid 1 maps to it, pid
        // 2 to the core library, and any other pid to an error with code 87 and step open_process.
        var cache = new GameIdentityCache(path => path == game ? new(0, "Tencent Technology (Shenzhen) Company Limited") : new(0, "Someone Else"),
            pid => pid switch { 1 => new(game), 2 => new(other), _ => new(null, 87, "open_process") });
        // The first observation only starts verification, so it is neither verified nor counted as
        // unresolved.
        var first = GameSessionObserver.Observe(1, 0, cache, null);
        Assert.False(first.Verified);
        Assert.False(first.IdentityUnresolved);
        await cache.DisposeAsync();                                   // waits for the verification it started
        Assert.True(GameSessionObserver.Observe(1, 0, cache, null).Verified);
        Assert.False(GameSessionObserver.Observe(1, 0, cache, other).Verified);
        var gone = GameSessionObserver.Observe(3, 0, cache, null);
        Assert.Equal(GameIdentityState.Missing, gone.File.State);
        Assert.True(gone.IdentityUnresolved);
        // A non-zero second argument marks the identity unresolved and comes back unchanged as
        // Process.Error.
        var noPid = GameSessionObserver.Observe(1, unchecked((int)0x88890004), cache, null);
        Assert.True(noPid.IdentityUnresolved);
        Assert.Equal(unchecked((int)0x88890004), noPid.Process.Error);
        Assert.Equal(GameIdentityState.Unknown, GameSessionObserver.Observe(2, 0, cache, null).File.State); // new file after close: unknown
        var lines = new List<string>();
        // Notice passes a line on only when the text for the same key changes: a, a, b yields a
        // and b.
        cache.Notice(1, "a", lines.Add); cache.Notice(1, "a", lines.Add); cache.Notice(1, "b", lines.Add);
        Assert.Equal(["a", "b"], lines);
    }
}
