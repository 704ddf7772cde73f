/*
 * Registers the calling thread with the MMCSS "Pro Audio" task through avrt.dll and reverts that
 * on exit. Each enter and exit is logged as an RtEvent to an optional SPSC queue. Enter and Exit
 * must run on the same thread: the handle is per instance, and Current is a thread-static pointer
 * to the instance that thread last entered. Error is written with Volatile so other threads can
 * read it, and Snapshot formats the counters for diagnostics.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Calmenex.Engine;

/// <summary>MMCSS "Pro Audio" registration of one audio owner thread; <see cref="Current"/> is the calling thread's.</summary>
internal sealed class AudioThreadRegistration(Spsc<RtEvent>? events, string enterEvent, string exitEvent)
{
    /// <summary>
    /// ThreadStatic gives each thread its own value, so Current reports only the calling thread's
    /// registration.
    /// </summary>
    [ThreadStatic] private static AudioThreadRegistration? current;
    private readonly IMmcssApi api = new ProAudioMmcss();
    private nint handle;
    private int error, revertError;
    private uint thread;
    private long entries;
    internal static AudioThreadRegistration? Current => current;
    /// <summary>0 while registered; otherwise the Win32 error of the registration.</summary>
    internal int Error => Volatile.Read(ref error);

    internal void Enter()
    {
        handle = api.Register(out int failure);
        // A failed registration with a last error of 0 is stored as -1, so Error is 0 only after a
        // successful registration.
        Volatile.Write(ref error, handle == 0 ? (failure == 0 ? -1 : failure) : 0);
        thread = api.ThreadId; Interlocked.Increment(ref entries); current = this;
        events?.Put(new(enterEvent, 0, Stopwatch.GetTimestamp(), error, thread));
    }

    internal void Exit()
    {
        int failure = 0;
        // A failed revert is kept in revertError. Error is not reset on Exit, so it keeps the last
        // registration result.
        if (handle != 0 && !api.Revert(handle, out failure)) Volatile.Write(ref revertError, failure);
        // The handle is cleared even if the revert failed, so a second Exit does not revert again.
        handle = 0;
        // Current is cleared only if it still points at this instance, so exiting one registration
        // does not clear another that the thread entered later.
        if (ReferenceEquals(current, this)) current = null;
        events?.Put(new(exitEvent, 0, Stopwatch.GetTimestamp(), failure, thread));
    }

    internal string Snapshot() => $"thread={thread} entries={Interlocked.Read(ref entries)} error={Error} revertError={Volatile.Read(ref revertError)}";
}

/// <summary>avrt.dll: AvSetMmThreadCharacteristicsW("Pro Audio") for the calling thread.</summary>
internal sealed class ProAudioMmcss : IMmcssApi
{
    public nint Register(out int error)
    {
        uint task = 0;
        nint handle = AvSetMmThreadCharacteristicsW("Pro Audio", ref task);
        // GetLastPInvokeError returns the failure here because the import sets SetLastError =
        // true.
        error = handle == 0 ? Marshal.GetLastPInvokeError() : 0;
        return handle;
    }
    public bool Revert(nint handle, out int error)
    {
        bool done = AvRevertMmThreadCharacteristics(handle);
        error = done ? 0 : Marshal.GetLastPInvokeError();
        return done;
    }
    public uint ThreadId => GetCurrentThreadId();
    [DllImport("avrt.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint AvSetMmThreadCharacteristicsW(string task, ref uint taskIndex);
    [DllImport("avrt.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool AvRevertMmThreadCharacteristics(nint handle);
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern uint GetCurrentThreadId();
}
