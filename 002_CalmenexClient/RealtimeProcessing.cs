/*
 * Supplies a bounded lock-free queue that carries events from the audio thread to a reader, and a
 * clock that turns Stopwatch timestamps into UTC without wall-clock calls. It also wraps a
 * buffered wave provider so short reads are padded with silence and starvation episodes are
 * reported into such a queue.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace Calmenex;

/// <summary>
/// One thread calls Put and one calls Take; read and write only grow and index modulo size, so with
/// size 512, write 512 and read 0 the queue is full and new items are dropped and counted.
/// </summary>
internal sealed class Spsc<T>(int size = 8192) where T : struct
{
    private readonly T[] values = new T[size];
    private long read, write, dropped;
    public long Dropped => Interlocked.Read(ref dropped);
    public bool Put(T item)
    {
        long sequence = write;
        if (sequence - Volatile.Read(ref read) >= values.Length) { Interlocked.Increment(ref dropped); return false; }
        values[sequence % values.Length] = item; Volatile.Write(ref write, sequence + 1); return true;
    }
    public bool Take(out T item)
    {
        long sequence = read; if (sequence == Volatile.Read(ref write)) { item = default; return false; }
        item = values[sequence % values.Length]; Volatile.Write(ref read, sequence + 1); return true;
    }
}
internal readonly record struct RtEvent(string Kind, long InputFrame, long Timestamp, long Value, long Extra = 0);

internal static class AudioClock
{
    public static readonly long Origin = Stopwatch.GetTimestamp();
    public static readonly DateTime UtcOrigin = DateTime.UtcNow;
    /// <summary>
    /// Adds the seconds elapsed since Origin to the UTC time captured at the same moment.
    /// </summary>
    public static DateTime Utc(long ticks) => UtcOrigin.AddSeconds((double)(ticks - Origin) / Stopwatch.Frequency);
    public static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
}

internal sealed class ObservedInput(BufferedWaveProvider source, Spsc<RtEvent> events, Func<long> frame) : IWaveProvider
{
    private bool starving; private long episodes, missingBytes;
    public WaveFormat WaveFormat => source.WaveFormat;
    public long Episodes => Interlocked.Read(ref episodes);
    public long MissingBytes => Interlocked.Read(ref missingBytes);
    /// <summary>
    /// Always reports count bytes and zeroes any shortfall; it logs underload_begin once per
    /// episode with the sample rate, silence_inserted on every short read, and underload_end on the
    /// first full read after that.
    /// </summary>
    public int Read(byte[] target, int offset, int count)
    {
        int read = source.Read(target, offset, count);
        long now = Stopwatch.GetTimestamp();
        if (read < count)
        {
            Array.Clear(target, offset + read, count - read);
            Interlocked.Add(ref missingBytes, count - read);
            if (!starving) { starving = true; Interlocked.Increment(ref episodes); events.Put(new("underload_begin", frame(), now, count - read, WaveFormat.SampleRate)); }
            events.Put(new("silence_inserted", frame(), now, count - read, WaveFormat.BlockAlign));
        }
        else if (starving) { starving = false; events.Put(new("underload_end", frame(), now, 0, 0)); }
        return count;
    }
}
