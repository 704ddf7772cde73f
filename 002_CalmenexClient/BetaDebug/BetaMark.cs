namespace Calmenex.BetaDebug;

/// <summary>A tester's mark on the output stream; serialized as a markers.jsonl row.</summary>
internal sealed record BetaMark(long streamFrame, string utc);
