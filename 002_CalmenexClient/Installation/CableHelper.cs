/*
 * Runs and reads two external helper executables. Before each run, Verify rejects a helper whose
 * path passes through a reparse point or whose SHA-256 differs from the pinned digest. RunAsync
 * launches the driver helper for one operation and waits for it to exit. ReadResult then checks
 * the exit code against driver-result.json, and InstallerExit finds the newest vendor install code
 * among the history entries appended to driver-state.json during the run. ReadNamesAsync captures
 * the name helper's stdout under a timeout. ReadBootAsync derives a boot timestamp from system
 * uptime and keeps the full reading in LastBootRead.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;

namespace Calmenex.Installation;

internal sealed class CableHelper : ICableHelper
{
    /// <summary>
    /// Replaced on every ReadBootAsync call, including failed readings, whose Stamp is null.
    /// </summary>
    internal CableBootReading LastBootRead { get; private set; }
    /// <summary>
    /// Hex SHA-256 digests that Verify compares against the driver and name helpers, ignoring case.
    /// </summary>
    internal const string DriverSha = "151be33b0f6074e880dc00c1b84ed8fe6ed080a48ec0ad84fc8c34fe58f2f3e0", NamesSha = "8d93c8422e7af4f2b7e635fe2fc3b56cbdba0f8e23f0f12f5a5d8ba50ebf9e7a";
    internal static string RecoveryDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"calmenex Audio","C15");
    internal static string BundledDriver=>Path.Combine(AppContext.BaseDirectory,"C15","Calmenex.C15.Driver.exe");
    /// <summary>
    /// Any enum value outside the four mapped operations throws rather than launching the helper
    /// without an argument.
    /// </summary>
    internal static string Argument(CableOperation op)=>op switch {CableOperation.Install=>"--driver-install",CableOperation.RestoreNames=>"--restore-device-names",CableOperation.Retain=>"--driver-retain",CableOperation.Remove=>"--driver-remove",_=>throw new ArgumentOutOfRangeException(nameof(op))};
    internal static ProcessStartInfo DriverStart(string path,CableOperation op,bool alongside)
    {
        // The alongside flag is only meaningful for installs, so other operations with it set are
        // refused before anything starts.
        if(alongside&&op!=CableOperation.Install)throw new ArgumentException("Hi-Fi choice is install-only");
        var s=new ProcessStartInfo(path){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(path)};
        s.ArgumentList.Add(Argument(op));
        if(alongside)s.ArgumentList.Add("--allow-alongside-hifi");
        return s;
    }
    /// <summary>
    /// Both streams are redirected so that ReadProcessAsync can capture stdout and drain stderr.
    /// </summary>
    internal static ProcessStartInfo NamesStart(string path)=>new(path){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,ArgumentList={"--name-status"}};
    private static void Verify(string path,string sha)
    {
        // Checks the file and each ancestor directory up to the root, so redirection anywhere on
        // the path is refused, not only at the file itself.
        for(string? cursor=path;cursor is not null;cursor=Path.GetDirectoryName(cursor))
            if((File.Exists(cursor)||Directory.Exists(cursor))&&(File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Helper path is redirected");
        using var s=File.OpenRead(path);
        if(!Convert.ToHexString(SHA256.HashData(s)).Equals(sha,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Helper hash mismatch");
    }
    private static string? Stamp(string path)
    {
        if(!File.Exists(path))return null;
        if(new FileInfo(path).Length>16*1024)throw new InvalidDataException("Helper result length");
        // Combines write time and content hash, so a rewrite with identical bytes still changes
        // the stamp.
        return File.GetLastWriteTimeUtc(path).Ticks+":"+Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }
    internal static CableResult ReadResult(int exit,string path,string? before,bool trustedExit=false)
    {
        if(exit==11)return new(11,"C15_CANCELLED");
        if(exit!=0&&exit!=10&&exit!=20&&exit!=3010)return new(10,"C15_UNEXPECTED_EXIT_"+exit);
        if(trustedExit)
        {
            // The untrusted path is reused, and its answer is kept only if it agrees with the exit
            // code and is not one of the staleness or validation failures.
            try { var r=ReadResult(exit,path,before); if(r.Code==exit&&r.Reason is not ("C15_RESULT_NOT_FRESH"or"C15_RESULT_EXIT_MISMATCH"or"C15_RESULT_REASON_INVALID"))return r; }
            catch (Exception ex) { Engine.StateReadDiagnostics.Record("CableHelper.result.read",ex); }
            // In trusted mode the process exit code stands even when the result file is stale,
            // unreadable or contradictory.
            return new(exit,"C15_RESULT_METADATA_UNAVAILABLE");
        }
        // An unchanged or missing file downgrades a success to 10; for example, exit 0 gives (10,
        // NOT_FRESH), while exit 20 keeps 20.
        if(Stamp(path)==before||!File.Exists(path))return new(exit is 0 or 3010?10:exit,"C15_RESULT_NOT_FRESH");
        using var document=JsonDocument.Parse(File.ReadAllText(path));
        var root=document.RootElement;
        if(root.GetProperty("code").GetInt32()!=exit)return new(10,"C15_RESULT_EXIT_MISMATCH");
        // The reason must hold 1 to 2048 characters, and a null reason counts as empty.
        var reason=root.GetProperty("reason").GetString()??"";return reason.Length>0&&reason.Length<=2048?new(exit,reason):new(10,"C15_RESULT_REASON_INVALID");
    }
    public async Task<CableResult> RunAsync(CableOperation op,bool alongside,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var dir=RecoveryDirectory;
        // A repair copy in the recovery directory takes precedence over the bundled driver, and
        // both must match DriverSha.
        var repair=Path.Combine(dir,"repairs","v021b10","Calmenex.C15.Driver.exe");var driver=File.Exists(repair)?repair:BundledDriver;
        // If the earlier result cannot be stamped, the failure is recorded and before stays null,
        // so any existing file counts as fresh.
        Verify(driver,DriverSha);var result=Path.Combine(dir,"driver-result.json");string? before=null;try{before=Stamp(result);}catch(Exception ex){Engine.StateReadDiagnostics.Record("CableHelper.result.before",ex);}
        // The history length before the run marks where InstallerExit starts looking for new
        // entries.
        var state=Path.Combine(dir,"driver-state.json");var historyBefore=HistoryCount(state);
        try{using var process=Process.Start(DriverStart(driver,op,alongside))??throw new IOException("Helper did not start");
            await process.WaitForExitAsync().ConfigureAwait(false);
            return ReadResult(process.ExitCode,result,before,true) with {HelperExitCode=process.ExitCode,InstallerExitCode=InstallerExit(state,historyBefore)};
        }catch(Win32Exception ex)when(ex.NativeErrorCode==1223){return new(11,"C15_UAC_CANCELLED",null,null,false);}
    }
    private static async Task<string> ReadProcessAsync(ProcessStartInfo start,CancellationToken ct)
    {
        // The linked source cancels after 8 seconds or when the caller cancels, whichever comes
        // first.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using var process=Process.Start(start)??throw new IOException("Read helper did not start");
        // Both streams are read concurrently, so a full stderr pipe cannot stall the helper while
        // stdout is awaited.
        var output=process.StandardOutput.ReadToEndAsync(timeout.Token);var error=process.StandardError.ReadToEndAsync(timeout.Token);
        try{await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);var text=await output.ConfigureAwait(false);await error.ConfigureAwait(false);
            if(process.ExitCode!=0||text.Length>64*1024)throw new InvalidDataException("Read helper result");return text;
        }catch{if(!process.HasExited)process.Kill();throw;}
    }
    public async Task<CableNames> ReadNamesAsync(CancellationToken ct)
    {
        var helper=Path.Combine(AppContext.BaseDirectory,"C15","Calmenex.C15.Repair.exe");if(!File.Exists(helper))return new("NOT_CONFIGURED",false,false,false);
        try{Verify(helper,NamesSha);return CableNames.Parse(await ReadProcessAsync(NamesStart(helper),ct).ConfigureAwait(false));}
        catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or InvalidOperationException or Win32Exception or OperationCanceledException or KeyNotFoundException){return CableNames.Unknown;}
    }
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]private static extern ulong GetTickCount64();
    internal static CableBootReading ReadBoot(Func<ulong> uptime,Func<DateTimeOffset> utc)
    {
        var elapsed=System.Diagnostics.Stopwatch.GetTimestamp();
        // Uptime longer than the milliseconds since DateTimeOffset.MinValue would produce an
        // unrepresentable boot time, so it is rejected.
        try{var uptimeMs=uptime();var now=utc();if(uptimeMs>(ulong)(now.UtcTicks/TimeSpan.TicksPerMillisecond))throw new InvalidDataException("Boot uptime outside UTC range");
            // For example, a now of 12:00:00Z with an uptime of 3,600,000 ms gives a boot stamp of
            // 11:00:00Z in round-trip "O" format.
            return new(now.AddMilliseconds(-(double)uptimeMs).ToString("O"),uptimeMs,System.Diagnostics.Stopwatch.GetElapsedTime(elapsed).TotalMilliseconds,null,null);
        }catch(Exception ex){Engine.StateReadDiagnostics.Record("CableHelper.ReadBoot.GetTickCount64",ex);return new(null,null,System.Diagnostics.Stopwatch.GetElapsedTime(elapsed).TotalMilliseconds,ex.GetType().FullName,ex.HResult);}
    }
    public Task<string?> ReadBootAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        LastBootRead=ReadBoot(GetTickCount64,()=>DateTimeOffset.UtcNow);
        return Task.FromResult(LastBootRead.Stamp);
    }
    private static JsonDocument? History(string path)
    {
        if(!File.Exists(path))return null;
        for(string? cursor=path;cursor is not null;cursor=Path.GetDirectoryName(cursor))
            if((File.Exists(cursor)||Directory.Exists(cursor))&&(File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Helper history redirected");
        // FileShare.ReadWrite lets the history be read while another process holds it open for
        // writing.
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);if(stream.Length>1024*1024)throw new InvalidDataException("Helper history size");return JsonDocument.Parse(stream);
    }
    /// <summary>
    /// A missing file counts as 0 entries, and an error gives null, which makes InstallerExit
    /// return null.
    /// </summary>
    internal static int? HistoryCount(string path){try{using var d=History(path);return d is null?0:d.RootElement.GetProperty("History").GetArrayLength();}catch(Exception ex){Engine.StateReadDiagnostics.Record("CableHelper.vendor.history",ex);return null;}}
    internal static int? InstallerExit(string path,int? before)
    {
        try{if(before is null)return null;using var document=History(path);if(document is null)return null;
            var history=document.RootElement.GetProperty("History");int? found=null;int index=0;
            foreach(var item in history.EnumerateArray())
            {
                var current=index++;
                // Entries that existed before the run are skipped; with before = 2 and four
                // entries, only indices 2 and 3 are examined.
                if(current<before.Value)continue;
                // A later matching entry overwrites found, so the last vendor_install code with an
                // integer value wins.
                if(item.TryGetProperty("kind",out var kind)&&kind.GetString()=="vendor_install"&&item.TryGetProperty("code",out var c)&&c.TryGetInt32(out var exit))found=exit;
            }
            return found;
        }
        catch(Exception ex){Engine.StateReadDiagnostics.Record("CableHelper.vendor.exit",ex);return null;}
    }
}
