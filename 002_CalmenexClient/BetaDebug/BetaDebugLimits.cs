/*
 * Describes the recorder limits and checks them before use. Validate rejects a queue with no
 * slots, a segment size whose WAV length would not fit in a uint, and a total recording budget
 * under 16,384 bytes.
 */
namespace Calmenex.BetaDebug;

internal sealed record BetaSegmentInfo(string Folder, long Start, long Frames);

internal sealed record BetaControl(long Frame, uint Sequence, uint Flags);

internal sealed class BetaRecordingLimitException(string message) : IOException(message);

/// <summary>Recorder queue depth, frames per WAV segment and the local byte budget of all recordings.</summary>
internal sealed record BetaDebugLimits(int QueueSlots, long SegmentFrames, long RecordingBytes)
{
    internal void Validate()
    {
        if (QueueSlots < 1) throw new ArgumentOutOfRangeException(nameof(QueueSlots));
        // The bound is (uint.MaxValue − 36) / FrameBytes frames. This keeps SegmentFrames ×
        // FrameBytes + 36 within uint.MaxValue, so the segment length fits the 32-bit size fields.
        if (SegmentFrames < 1 || SegmentFrames > (uint.MaxValue - 36L) / BetaRecordingSession.FrameBytes) throw new ArgumentOutOfRangeException(nameof(SegmentFrames));
        if (RecordingBytes < 16_384) throw new ArgumentOutOfRangeException(nameof(RecordingBytes));
    }
}
