/*
 * Declares two record structs and a fixed-size ring buffer. AudioRing keeps ever-growing read and
 * write counters, maps them to slots by modulo, and counts items refused when full. Put advances
 * write, Take advances read, and Peek reads the oldest item without advancing.
 */
using System;
using System.Threading;

namespace Calmenex.Engine;

readonly record struct InputGap(long BytePosition, ulong Frames, bool Unknown);
readonly record struct CapturePacket(long Sequence, long Timestamp, int Bytes, int Lost, int Buffered, long Read, long Write, long Interval);

sealed class AudioRing<T>(int capacity = 8192) where T : struct
{
    /// <summary>
    /// A capacity below 1 throws, so the modulo below never divides by zero.
    /// </summary>
    private readonly T[] values = new T[capacity is >= 1 ? capacity : throw new ArgumentOutOfRangeException(nameof(capacity))];
    private long read = 0;
    private long write = 0;
    private long dropped = 0;

    public long Dropped => Interlocked.Read(ref dropped);

    public bool Put(T item)
    {
        long writeIndex = write;
        // The buffer is full when write is a whole capacity ahead of read. With capacity 4, read 2
        // and write 6, the item is dropped.
        if (writeIndex - Volatile.Read(ref read) >= values.Length)
        {
            Interlocked.Increment(ref dropped);
            return false;
        }

        values[writeIndex % values.Length] = item;
        // Write is published only after the slot is stored, so Take never sees the new index
        // before its value.
        Volatile.Write(ref write, writeIndex + 1);

        return true;
    }

    public bool Take(out T item)
    {
        long readIndex = read;
        if (readIndex == Volatile.Read(ref write))
        {
            item = default;
            return false;
        }

        item = values[readIndex % values.Length];
        Volatile.Write(ref read, readIndex + 1);

        return true;
    }

    public bool Peek(out T item)
    {
        long readIndex = read;
        if (readIndex == Volatile.Read(ref write))
        {
            item = default;
            return false;
        }

        item = values[readIndex % values.Length];
        return true;
    }
}
