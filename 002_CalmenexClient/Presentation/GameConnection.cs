/*
 * Decides whether game audio is confirmed to be reaching the selected headphone, from a stream of
 * evidence snapshots. Observe clears state and returns false whenever routing preconditions fail.
 * A fresh native capture sets a confirmation time, back-dated by its capture age. Without fresh
 * capture evidence, a previous confirmation keeps Connected true for 30 seconds.
 */
using System.Runtime.CompilerServices;

namespace Calmenex.Presentation;

/// <summary>Client clock over a native game-output witness.</summary>
public readonly record struct GameConnectionEvidence(bool Complete, bool VirtualHealthy,
    bool HeadphoneConnected, bool RoutedToSelectedHeadphone, bool GameSessionActive,
    bool GamePeakNonzero, bool CapturedNonzero, bool OtherDeviceGameNonzero = false,
    long CaptureSequence = 0, TimeSpan CaptureAge = default);
public sealed class GameConnection(TimeProvider? clock = null) {
    private readonly TimeProvider clock = clock ?? TimeProvider.System; private long? lastConfirmed; private long lastCapture;
    public bool Connected { get; private set; }
    public bool Observe(GameConnectionEvidence value) {
        if (!value.Complete || !value.VirtualHealthy || !value.HeadphoneConnected || !value.RoutedToSelectedHeadphone) {
            Reset(); return false;
        }
        bool native = value.GameSessionActive && value.GamePeakNonzero && value.CapturedNonzero;
        // A sequence of 0 skips the ordering check, so unsequenced evidence counts as fresh; a
        // repeated or older sequence falls through to the 30-second grace check below.
        if (native && (value.CaptureSequence == 0 || value.CaptureSequence > lastCapture)) {
            if (value.CaptureAge < TimeSpan.Zero || value.CaptureAge >= TimeSpan.FromSeconds(30)) {
                Reset(); return false;
            }
            lastCapture = value.CaptureSequence;
            // Back-dates the confirmation to when audio was captured: with CaptureAge 5 s, the
            // grace window at the next check expires 25 s from now.
            lastConfirmed = clock.GetTimestamp() - (long)(value.CaptureAge.TotalSeconds * clock.TimestampFrequency);
            return Connected = true;
        }
        if (lastConfirmed is { } previous && clock.GetElapsedTime(previous) < TimeSpan.FromSeconds(30)) return Connected = true;
        Reset(); return false;
    }
    public void Reset() {lastConfirmed = null; Connected = false;}
}
