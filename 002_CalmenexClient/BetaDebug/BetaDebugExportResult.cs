/*
 * Bundles output paths, byte counts, clip count and a recording count defaulting to zero.
 */
namespace Calmenex.BetaDebug;

internal sealed record BetaDebugExportResult(string[] Paths, long[] Bytes, int Clips, int RecordingCount = 0);
