/*
 * Bundles counters, host and control state, clock calibration and optional recognition and timing
 * details into one immutable value.
 */
using System;

namespace Calmenex.Engine;

/// <summary>
/// The last six parameters default to null, so callers may omit them; record equality compares
/// every field.
/// </summary>
internal readonly record struct DiagnosticSummary(
    long Blocks, long Callbacks, long Losses, long Dropped, bool Truncated,
    HostState? Authorization, uint? RequestedFlags, bool? ControlsApplied,
    bool WindDiagnosticsAvailable, bool AudioStored, long ClockFrequency,
    long ClockOrigin, DateTime UtcOrigin,
    WindRecognitionStatus? Recognition = null,
    uint? AppliedControlSequence = null,
    long? OwnerStateDrops = null,
    ulong? NativeEventDrops = null,
    ReadTimingSnapshot? ReadRealtime = null);
