/*
 * Samples the current process's page-fault count on a background thread, sleeping 10 ms between
 * samples until Dispose signals the stop event. Each sample is appended as one JSON line to
 * page-faults.jsonl, capped at 8 MiB, and also kept in an in-memory history of at most 32768
 * entries. Every piece of shared state is guarded by one lock, so Samples, Summary and Snapshot
 * can read it while the worker writes. BetaDebugFaultSamples.Interval works on a copy of that
 * history to measure the faults between two timestamps.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calmenex.Engine;

internal readonly record struct BetaDebugFaultSample(long Timestamp,uint? Count);

internal sealed record BetaDebugFaultSamples(BetaDebugFaultSample[] Samples,long Omitted)
{
    /// <summary>
    /// Finds the last sample at or before start and the first at or after end, scanning the history
    /// in order. For timestamps 100, 110, 120 and 130 with start 115 and end 125, before is 1 (at
    /// 110), after is 3 (at 130), and delta is the count at 130 minus the count at 110.
    /// </summary>
    internal JsonObject Interval(long start,long end)
    {
        int before=-1,after=-1;
        for(int i=0;i<Samples.Length;i++){if(Samples[i].Timestamp<=start)before=i;if(after<0&&Samples[i].Timestamp>=end)after=i;}
        // after>before rejects the case where one sample matches both ends. A missing count or a
        // decreasing count also makes the result invalid, and then delta and sampledIntervalMs are
        // null.
        bool valid=before>=0&&after>before&&Samples[before].Count.HasValue&&Samples[after].Count.HasValue&&Samples[after].Count>=Samples[before].Count;
        return new JsonObject{
            ["valid"]=valid,
            ["delta"]=valid?Samples[after].Count!.Value-Samples[before].Count!.Value:(uint?)null,
            ["sampledIntervalMs"]=valid?AudioClock.Ms(Samples[after].Timestamp-Samples[before].Timestamp):(double?)null,
            ["sampleStart"]=before<0?(long?)null:Samples[before].Timestamp,
            ["sampleEnd"]=after<0?(long?)null:Samples[after].Timestamp,
            ["reason"]=valid?"process_sample_interval":"no_distinct_valid_bracketing_samples",
            ["scope"]="current-process aggregate soft+hard; overlapping intervals not additive"};
    }
}

internal sealed class BetaPageFaults : IDisposable
{
    private readonly ManualResetEventSlim stop = new();
    private readonly Thread worker;
    private readonly object gate = new();
    private readonly string path;
    private readonly Queue<BetaDebugFaultSample> history = new();
    /// <summary>
    /// bytes tracks what has been written to the file for the size cap, and omitted counts history
    /// entries evicted once the queue is full.
    /// </summary>
    private long bytes,samples,omitted;
    /// <summary>
    /// first is the first successful count and last is the latest one; failed reads leave both
    /// unchanged and add to errors instead.
    /// </summary>
    private uint? first,last;
    private bool truncated;
    private int errors,disposed;
    private FileStream? stream;
    private string? error;
    [StructLayout(LayoutKind.Sequential)]
    private struct Counters
    {
        public uint Size,PageFaultCount;
        public nuint PeakWorkingSet,WorkingSet,PeakPaged,Paged,PeakNonpaged,Nonpaged,Pagefile,PeakPagefile;
    }
    [DllImport("psapi.dll",SetLastError=true)] private static extern bool GetProcessMemoryInfo(nint process,ref Counters counters,uint size);
    public BetaPageFaults(string folder, bool writable = true)
    {
        path=Path.Combine(folder,"page-faults.jsonl");
        // If the folder cannot be created, writing is turned off and the exception type name is
        // kept as the reported error.
        if(writable)try{Directory.CreateDirectory(folder);}catch(Exception ex){writable=false;error=ex.GetType().Name;}
        if(!writable&&error==null)error="storage_unavailable";
        // The thread is always started, but it runs Work only when no error was set. Otherwise
        // Summary reports the error with zero samples.
        worker=new Thread(()=>{if(error==null)Work();}){IsBackground=true,Name="beta process fault sampler"};
        worker.Start();
    }
    private void Work()
    {
        uint size=(uint)Marshal.SizeOf<Counters>();
        var counters=new Counters{Size=size};
        // CreateNew throws if the file already exists. The catch below then records the exception
        // type name, and sampling ends.
        try{lock(gate)stream=new(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read);while(!stop.IsSet){bool ok=GetProcessMemoryInfo(new(-1),ref counters,size);long observed=Stopwatch.GetTimestamp();lock(gate){
            if(ok){first??=counters.PageFaultCount;last=counters.PageFaultCount;}else errors++;
            // A sample is counted even when the read fails. At 32768 entries the oldest one is
            // dropped, so memory stays bounded.
            samples++;if(history.Count==32768){history.Dequeue();omitted++;}
            history.Enqueue(new BetaDebugFaultSample(observed,ok?counters.PageFaultCount:null));
            byte[] line=JsonSerializer.SerializeToUtf8Bytes(new{t=observed,c=ok?counters.PageFaultCount:(uint?)null,e=ok?0:Marshal.GetLastWin32Error()});
            // 8<<20 is 8,388,608 bytes, and each line adds one byte for the newline. A line that
            // would exceed this is skipped and truncated is set. Sampling into history continues.
            if(bytes+line.Length+1<=8<<20){stream!.Write(line);stream.WriteByte(10);bytes+=line.Length+1;}else truncated=true;
        }stop.Wait(10);}}
        catch(Exception ex){lock(gate)error=ex.GetType().Name;}finally{lock(gate){try{stream?.Flush();stream?.Dispose();}catch(Exception ex){error??=ex.GetType().Name;}stream=null;}}
    }
    internal BetaDebugFaultSamples Samples(){lock(gate)return new(history.ToArray(),omitted);}
    public object Summary(){lock(gate)return new{schema="calmenex.beta-page-faults.v1",acceptedSamples=samples,firstTotal=first,lastTotal=last,delta=first.HasValue&&last.HasValue?last.Value-first.Value:(uint?)null,errors,truncated,error,timestampFrequency=Stopwatch.Frequency,samplePeriodMs=10,overlapAdditive=false,measurementClass="whole current process; sampled soft+hard combined; no thread attribution"};}
    /// <summary>
    /// Flushing under the lock makes the copy hold every written line. FileShare.ReadWrite is
    /// needed because the worker still holds the file open, and CreateNew throws if the destination
    /// exists.
    /// </summary>
    public void Snapshot(string destination){lock(gate){stream?.Flush();if(File.Exists(path))using(FileStream source=new(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite),target=new(destination,FileMode.CreateNew))source.CopyTo(target);}}
    /// <summary>
    /// The exchange makes Dispose run once. Join waits until the worker has flushed and closed the
    /// file, which must happen before the stop event it waits on is disposed.
    /// </summary>
    public void Dispose(){if(Interlocked.Exchange(ref disposed,1)!=0)return;stop.Set();worker.Join();stop.Dispose();}
}
