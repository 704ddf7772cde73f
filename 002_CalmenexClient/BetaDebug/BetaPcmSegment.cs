namespace Calmenex.BetaDebug;

/// <summary>The recording.json members that seal a PCM segment and place it on the output stream.</summary>
internal sealed record BetaPcmSegment(bool completed, long frames, long streamStartFrame);
