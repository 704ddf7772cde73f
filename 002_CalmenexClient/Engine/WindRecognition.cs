/*
 * Maps a product snapshot, the host authorization state and a Stopwatch timestamp to a
 * wind-recognition phase, an optional user message and the seconds spent recognising.
 */
using System.Diagnostics;

namespace Calmenex.Engine;

internal readonly record struct WindRecognitionStatus(
    WindRecognitionPhase Phase,
    string? Message,
    double ElapsedSeconds,
    bool FirstLockSeen);

internal static class WindRecognition {
    public const string SlowMessage = "正在识别风声，电脑忙碌时可能需要更久";
    public const string NotIdentifiedMessage = "尚未识别";

    public static WindRecognitionStatus Project(
        ProductSnapshot? snapshot,
        HostState authorization,
        long now,
        bool requested = true
    ) {
        // The FirstLockSeen flag is still reported while idle, as long as a snapshot exists.
        if (!requested || authorization != HostState.Active) return new(WindRecognitionPhase.Idle, null, 0, snapshot?.FirstLock != 0 && snapshot is not null);
        if (snapshot is not { } value) return new(WindRecognitionPhase.Unavailable, null, 0, false);
        bool firstLock = value.FirstLock != 0;
        // Only flag bit value 2 of the effective state enables recognition.
        if ((value.State.EffectiveFlags & 2) == 0) return new(WindRecognitionPhase.Idle, null, 0, firstLock);
        if (firstLock) return new(WindRecognitionPhase.Locked, null, 0, true);
        if (value.RecognitionStart == 0) return new(WindRecognitionPhase.Unavailable, null, 0, false);
        // Ticks become seconds, e.g. 60,000,000 ticks at 10,000,000 per second give 6 s, which is
        // Slow. A clock earlier than the start clamps to 0.
        double elapsed = Math.Max(0, (now - value.RecognitionStart) / (double)Stopwatch.Frequency);
        if (elapsed > 12) return new(WindRecognitionPhase.NotIdentified, NotIdentifiedMessage, elapsed, false);
        return elapsed > 5 ? new(WindRecognitionPhase.Slow, SlowMessage, elapsed, false) : new(WindRecognitionPhase.Identifying, null, elapsed, false);
    }
}
