/*
 * Pairs two long values, Start and End, as an immutable value type compared by value.
 */
namespace Calmenex.BetaDebug;

internal readonly record struct BetaClipRange(long Start, long End);
