using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace Calmenex;

/// <summary>Capture-side witness that sound (not digital silence) reached the cable.</summary>
internal sealed class RouteSignal(WaveFormat format)
{
    private long sequence;
    /// <summary>Stopwatch time of the last non-silent block; 0 until one arrives.</summary>
    internal long Sequence => Interlocked.Read(ref sequence);

    internal void Accept(byte[] bytes, int count)
    {
        if (count <= 0) return;
        var block = bytes.AsSpan(0, count - count % format.BlockAlign);
        bool sound = format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32
            ? MemoryMarshal.Cast<byte, float>(block).ContainsAnyExcept(0f)
            : block.ContainsAnyExcept((byte)0);
        if (sound) Interlocked.Exchange(ref sequence, Stopwatch.GetTimestamp());
    }
}
