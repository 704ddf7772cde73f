/*
 * Finds which processes play audio into a given endpoint and whether their executables are signed.
 * WindowsGameAudioSessions.Read snapshots the WASAPI sessions with pid, state, mute, volume and
 * peak. GameSessionObserver.Observe turns a session's pid into an image path through
 * GameIdentityCache, checks that path against an expected program, and asks the cache for a
 * signature verdict. The cache keys verdicts by path, length and write time, answers Pending at
 * once and runs WinVerifyTrust on a worker task, so later polls see the final verdict.
 * WindowsGameIdentity holds the kernel32 and wintrust calls.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NAudio.CoreAudioApi;
using Calmenex.GameIdentity;
using Calmenex.Presentation;

namespace Calmenex;

internal enum GameAudioSessionState { Inactive, Active, Expired }

/// <summary>One WASAPI session on the cable endpoint; ProcessHResult is the failure of its process id query.</summary>
internal sealed record GameAudioSession(int Pid, int ProcessHResult, GameAudioSessionState State, bool SystemSounds,
    bool Muted, float Volume, float Peak);

/// <summary>
/// A null Path means the query failed; Error holds the Win32 error and Failure names the step that
/// failed.
/// </summary>
internal readonly record struct GameProcessQuery(string? Path, int Error = 0, string? Failure = null);

internal readonly record struct GameSessionDiagnostic(GameProcessQuery Process, GameFileIdentity File)
{
    internal bool Verified => File.Verified;
    internal bool IdentityUnresolved => File.Uncertain;
}

internal static class WindowsGameAudioSessions
{
    internal static GameAudioSession[] Read(string endpointId, bool includeExpired)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDevice(endpointId);
        // Sessions are refreshed first so the list matches the endpoint's current sessions.
        var manager = device.AudioSessionManager; manager.RefreshSessions();
        var sessions = manager.Sessions; var result = new List<GameAudioSession>(sessions.Count);
        for (int i = 0; i < sessions.Count; i++)
        {
            // Each session control is disposed once its values are copied.
            using var control = sessions[i];
            // The cast relies on this enum's order matching NAudio's AudioSessionState values:
            // inactive 0, active 1, expired 2.
            var state = (GameAudioSessionState)control.State;
            if (state == GameAudioSessionState.Expired && !includeExpired) continue;
            int pid = 0, hr = 0;
            // If the pid query fails, the pid stays 0 and the HResult is kept, so Observe reports
            // "session_pid" instead of querying process 0.
            try { pid = (int)control.GetProcessID; } catch (COMException e) { hr = e.HResult; }
            result.Add(new(pid, hr, state, control.IsSystemSoundsSession, control.SimpleAudioVolume.Mute,
                control.SimpleAudioVolume.Volume, control.AudioMeterInformation.MasterPeakValue));
        }
        return result.ToArray();
    }
}

internal static class GameSessionObserver
{
    /// <summary>
    /// Win32 ERROR_INVALID_PARAMETER, which OpenProcess reports for a pid with no running process.
    /// </summary>
    const int NoSuchProcess = 87;
    /// <summary>Who plays into the cable: the session's process, its image file and that file's signature.</summary>
    internal static GameSessionDiagnostic Observe(int pid, int hr, GameIdentityCache cache, string? program)
    {
        // A failed session pid query takes precedence, and no process query is made for it.
        GameProcessQuery process = hr != 0 ? new(null, hr, "session_pid") : cache.Query(pid);
        if (process.Path is null)
            return new(process, new(process.Error == NoSuchProcess ? GameIdentityState.Missing : GameIdentityState.Unknown, Failure: process.Failure));
        // When an expected program is given, a path that does not match is rejected without any
        // signature check.
        if (program is not null && !GameSessionIdentity.Matches(program, process.Path))
            return new(process, new(GameIdentityState.Rejected, Failure: "program_mismatch"));
        return new(process, cache.Identify(process.Path));
    }
}

/// <summary>Signature verdicts per file version (path, length, write time); verification runs off the caller's thread.</summary>
internal sealed class GameIdentityCache(Func<string, GameTrust>? verify, Func<int, GameProcessQuery>? query) : IAsyncDisposable
{
    private readonly Func<string, GameTrust> verify = verify ?? WindowsGameIdentity.Verify;
    private readonly Func<int, GameProcessQuery> query = query ?? WindowsGameIdentity.Query;
    /// <summary>
    /// One lock on files guards files, pending and disposed together.
    /// </summary>
    private readonly Dictionary<GameFileStamp, GameFileIdentity> files = [];
    private readonly Dictionary<int, string> notices = [];
    private readonly List<Task> pending = [];
    private bool disposed;

    internal GameProcessQuery Query(int pid) => query(pid);

    internal GameFileIdentity Identify(string path)
    {
        GameFileStamp stamp;
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return new(GameIdentityState.Missing, Failure: "file_missing");
            // The stamp includes length and write time, so a file replaced at the same path gets a
            // new verification. Entries for older versions stay in the dictionary.
            stamp = new(file.FullName, file.Length, file.LastWriteTimeUtc.Ticks);
        }
        catch (Exception e) { return new(GameIdentityState.Unknown, Failure: e.GetType().Name); }
        lock (files)
        {
            // The Pending placeholder is stored too, so each file version starts at most one
            // verification.
            if (files.TryGetValue(stamp, out var known)) return known;
            // After disposal no new task is started, and the caller gets Unknown with the stamp.
            if (disposed) return new(GameIdentityState.Unknown, stamp, Failure: "cache_closed");
            var waiting = new GameFileIdentity(GameIdentityState.Pending, stamp);
            files[stamp] = waiting;
            // Finished tasks are pruned, so pending holds only running ones for DisposeAsync to
            // await.
            pending.RemoveAll(task => task.IsCompleted);
            pending.Add(Task.Run(() => Settle(stamp)));
            return waiting;
        }
    }

    private void Settle(GameFileStamp stamp)
    {
        GameTrust trust;
        // An exception from verify becomes a trust with no status, carrying the HResult and the
        // exception type name.
        try { trust = verify(stamp.Path); } catch (Exception e) { trust = new(null, null, e.HResult, e.GetType().Name); }
        // Accepted gives Verified. A missing WinTrust status, a nonzero error or a failure name
        // gives Unknown. Otherwise a definite WinTrust refusal gives Rejected; for example a
        // nonzero status with no error or failure is Rejected.
        var state = trust.Accepted ? GameIdentityState.Verified
            : trust.WinTrustStatus is null || trust.Error != 0 || trust.Failure is not null ? GameIdentityState.Unknown : GameIdentityState.Rejected;
        // The verdict replaces the Pending placeholder under the same lock that Identify reads
        // with.
        lock (files) files[stamp] = new(state, stamp, trust, trust.Failure);
    }

    /// <summary>Logs a session's identity line once per change.</summary>
    internal void Notice(int pid, string text, Action<string> log)
    {
        // Notices use their own lock, separate from the file cache.
        lock (notices)
        {
            if (notices.TryGetValue(pid, out var last) && last == text) return;
            notices[pid] = text;
        }
        // log runs outside the lock. Only the last text per pid is compared, so text that
        // alternates between two values is logged each time it changes.
        log(text);
    }

    public async ValueTask DisposeAsync()
    {
        Task[] running;
        // disposed is set under the same lock Identify uses, so no task can be added after the
        // snapshot; awaiting the snapshot lets running verifications finish.
        lock (files) { disposed = true; running = pending.ToArray(); }
        await Task.WhenAll(running);
    }
}

/// <summary>kernel32 process image query and WinVerifyTrust with the signer's organization.</summary>
internal static class WindowsGameIdentity
{
    internal static GameProcessQuery Query(int pid)
    {
        // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, enough for QueryFullProcessImageNameW.
        nint process = OpenProcess(0x1000, false, pid);
        if (process == 0) { int error = Marshal.GetLastPInvokeError(); return new(null, error, "open_process"); }
        try
        {
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, without the terminator, which the ToString call relies on.
            var name = new StringBuilder(32768); int size = name.Capacity;
            if (!QueryFullProcessImageNameW(process, 0, name, ref size)) { int error = Marshal.GetLastPInvokeError(); return new(null, error, "image_name"); }
            return new(name.ToString(0, size));
        }
        finally { CloseHandle(process); }
    }

    internal static GameTrust Verify(string path)
    {
        try
        {
            int status = WinTrust(path);
            // A nonzero WinTrust status is returned with no organization; the certificate is read
            // only for files that verified.
            if (status != 0) return new(status, null);
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var organization = signer.SubjectName.EnumerateRelativeDistinguishedNames()
                .FirstOrDefault(name => name.GetSingleElementType().Value == "2.5.4.10")?.GetSingleElementValue();
            return new(status, organization);
        }
        catch (Exception e) { return new(null, null, e.HResult, e.GetType().Name); }
    }

    private static unsafe int WinTrust(string path)
    {
        // fixed pins the string while its address sits in TrustFile; .NET strings end with a null
        // character, so the pointer works as a wide C string.
        fixed (char* name = path)
        {
            var file = new TrustFile { Size = (uint)sizeof(TrustFile), Path = (nint)name };
            // Ui 2 means no UI, Choice 1 means a file target, and Action 1 verifies and keeps
            // state. The second call with Action 2 releases that state.
            var data = new TrustData { Size = (uint)sizeof(TrustData), Ui = 2, Choice = 1, File = (nint)(&file), Action = 1 };
            var action = GenericVerifyV2;
            int status = WinVerifyTrust(-1, ref action, ref data);
            // The status of the closing call is ignored, and the verify result is returned.
            data.Action = 2; WinVerifyTrust(-1, ref action, ref data);
            return status;
        }
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// The sequential layouts mirror WINTRUST_FILE_INFO and WINTRUST_DATA, and each Size is filled
    /// from sizeof.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct TrustFile { public uint Size; public nint Path, Handle, Subject; }
    [StructLayout(LayoutKind.Sequential)] private struct TrustData
    {
        public uint Size; public nint Policy, Sip; public uint Ui, Revocation, Choice; public nint File;
        public uint Action; public nint State, Url; public uint Provider, Context; public nint Signature;
    }
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll", ExactSpelling = true)] private static extern bool CloseHandle(nint handle);
}
