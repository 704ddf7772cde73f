/*
 * Records playback audio for beta debugging without blocking the audio thread. Audio and
 * Discontinuity copy each packet or gap into a fixed ring of slots and advance the published
 * counter, and one background worker drains the slots in order into the current
 * BetaRecordingSession, advancing consumed. Control calls are serialized by a semaphore and reach
 * the worker as commands stamped with the published count at send time. The worker runs a command
 * only once consumed has caught up, so it takes effect after every packet admitted before it. A
 * fault clears the wanted flag so producers stop admitting, and the worker then finalizes the
 * session and raises a notice.
 */
using Calmenex.Engine;
namespace Calmenex.BetaDebug;
internal sealed class BetaDebugRecorder:IBetaDebugAudioSink,IAsyncDisposable
{
    /// <summary>
    /// Each buffer holds 768 floats, which is the 384-frame maximum accepted by Audio times two
    /// samples per frame, so a full packet fits exactly. A slot carries either audio or a gap, and
    /// IsGap selects which one.
    /// </summary>
    private sealed class Slot{public float[] Original=new float[768];public float[] Processed=new float[768];public BetaAudioMetadata Metadata;public BetaAudioGap Gap;public bool IsGap;}
    private enum CommandKind{Start,Stop,Mark,Flush,Exit}
    /// <summary>
    /// Fence is the published count when the command was sent. The worker waits until consumed
    /// reaches it, so all earlier packets are written first.
    /// </summary>
    private sealed record Command(CommandKind Kind,long Fence,long Frame,TaskCompletionSource<bool> Completion);
    /// <summary>
    /// None must stay zero, because the fault field treats 0 as "no fault" and only the first
    /// nonzero reason is latched.
    /// </summary>
    private enum Fault{None,QueueFull,InvalidAudio,OutputClock,StorageLimit,FileWrite}
    private readonly Slot[] slots; private readonly System.Collections.Concurrent.ConcurrentQueue<Command> commands=new();
    private readonly SemaphoreSlim controls=new(1,1); private readonly AutoResetEvent wake=new(false); private readonly Thread worker;
    /// <summary>
    /// published and consumed only grow. Their difference is the number of occupied slots, and the
    /// slot index is the counter modulo the ring size.
    /// </summary>
    private readonly BetaDebugLimits limits; private readonly string directory,version; private long published,consumed,dropped,admitted,lastAudioEnd=-1;
    /// <summary>
    /// producerActive counts Audio or Discontinuity calls in flight, so QuiesceAsync can wait for
    /// them to leave.
    /// </summary>
    private int wanted,producerActive,fault,disposed,recordingCount; private bool sessionCounted;
    internal event Action<string>? Notice;
    internal event Action? RecordingChanged;
    internal int RecordingCount=>Volatile.Read(ref recordingCount);
    internal string[] RecordingGroups=>Volatile.Read(ref ownedGroups);
    internal bool IsRecording=>Volatile.Read(ref wanted)==1; internal long DroppedPackets=>Interlocked.Read(ref dropped); internal long AdmittedPackets=>Interlocked.Read(ref admitted); internal string DirectoryPath=>directory;
    /// <summary>
    /// ownedGroups is swapped for a fresh array copy of the list, so readers on other threads never
    /// see the list while it is being mutated.
    /// </summary>
    private readonly List<string> recordingGroups=new(); private string[] ownedGroups=Array.Empty<string>();
    internal BetaDebugRecorder(string sessionDirectory,string version,BetaDebugLimits? limits=null)
    {
        // Validate runs before QueueSlots is used to size the ring.
        this.limits=limits??new(1024,28_800_000,2L*1024*1024*1024); this.limits.Validate(); directory=Path.Combine(Path.GetFullPath(sessionDirectory),"beta-debug-recordings"); this.version=version;
        slots=new Slot[this.limits.QueueSlots]; for(var i=0;i<slots.Length;i++)slots[i]=new(); worker=new(Work){IsBackground=true,Name="calmenex beta recording IO"}; worker.Start();
    }
    public void Audio(ReadOnlySpan<float> originalAligned,ReadOnlySpan<float> processed,in BetaAudioMetadata metadata)
    {
        // The counter is raised before the wanted check, so QuiesceAsync cannot finish while this
        // call might still be writing a slot.
        Interlocked.Increment(ref producerActive);
        try
        {
            if(!IsRecording)return;
            // Each check requires exactly two samples per frame in both spans. For example,
            // Frames=384 needs spans of length 768, and a length of 767 is treated as invalid.
            if(metadata.Frames<1||metadata.Frames>384||metadata.OutputStartFrame<0||metadata.OutputStartFrame>long.MaxValue-metadata.Frames||originalAligned.Length!=metadata.Frames*2||processed.Length!=metadata.Frames*2) Fail(Fault.InvalidAudio);
            else if(metadata.OutputStartFrame<lastAudioEnd) Fail(Fault.OutputClock);
            else
            {
                // The ring is full when it has as many unconsumed items as slots. For example,
                // with 1024 slots, published=1500 and consumed=476 give 1024, so the packet is
                // dropped.
                var id=Volatile.Read(ref published); if(id-Volatile.Read(ref consumed)>=slots.Length){Fail(Fault.QueueFull);return;}
                // The slot is filled completely before published advances, so the worker never
                // reads a partly copied slot.
                var s=slots[id%slots.Length]; for(var i=0;i<metadata.Frames*2;i++){s.Original[i]=originalAligned[i];s.Processed[i]=processed[i];} s.Metadata=metadata; s.IsGap=false; lastAudioEnd=metadata.OutputStartFrame+metadata.Frames;
                Volatile.Write(ref published,id+1); Interlocked.Increment(ref admitted);
            }
        }
        finally{Interlocked.Decrement(ref producerActive);}
    }
    public void Discontinuity(in BetaAudioGap gap)
    {
        Interlocked.Increment(ref producerActive);
        try
        {
            if(!IsRecording)return;
            // A gap may not start before the end of the audio already admitted, and unlike audio
            // it does not move lastAudioEnd.
            var id=Volatile.Read(ref published); if(gap.OutputFrame<0||gap.OutputFrame<lastAudioEnd) Fail(Fault.OutputClock);
            else if(id-Volatile.Read(ref consumed)>=slots.Length) Fail(Fault.QueueFull);
            else{var s=slots[id%slots.Length];s.Gap=gap;s.IsGap=true;Volatile.Write(ref published,id+1);}
        }finally{Interlocked.Decrement(ref producerActive);}
    }
    private void Fail(Fault reason,bool droppedPacket=true)
    {
        // 第一个失败主因锁定；排水线程停写及终结录音，播放线程本身不会阻塞。
        Interlocked.CompareExchange(ref fault,(int)reason,0);
        // Clearing wanted makes every later Audio and Discontinuity call return at once until
        // StartAsync sets it again.
        if(droppedPacket)Interlocked.Increment(ref dropped); Volatile.Write(ref wanted,0);
    }
    /// <summary>
    /// It polls every millisecond until no producer call is inside Audio or Discontinuity, so
    /// published is stable afterward.
    /// </summary>
    private async Task QuiesceAsync()
    {
        Volatile.Write(ref wanted,0);
        while(Volatile.Read(ref producerActive)!=0)await Task.Delay(1).ConfigureAwait(false);
    }
    private Task Send(CommandKind kind,long frame=0)
    {
        var completion=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // wake is signalled so the worker does not wait out its 2 ms poll before seeing the
        // command.
        commands.Enqueue(new(kind,Volatile.Read(ref published),frame,completion)); wake.Set(); return completion.Task;
    }
    internal async Task StartAsync()
    {
        await controls.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed)!=0,this);
            if(IsRecording)return;
            // Any session left from a fault is closed by Stop first. wanted is set only after
            // Start has created the new session on the worker, so no packet arrives without one.
            await QuiesceAsync().ConfigureAwait(false); await Send(CommandKind.Stop).ConfigureAwait(false); await Send(CommandKind.Start).ConfigureAwait(false); Volatile.Write(ref wanted,1);
        }
        finally{controls.Release();}
    }
    internal async Task StopAsync()
    {
        await controls.WaitAsync().ConfigureAwait(false);
        try{if(Volatile.Read(ref disposed)!=0)return;await QuiesceAsync().ConfigureAwait(false);await Send(CommandKind.Stop).ConfigureAwait(false);}finally{controls.Release();}
    }
    internal async Task<bool> MarkAsync(long outputFrame)
    {
        await controls.WaitAsync().ConfigureAwait(false);
        try
        {
            // It returns false, without sending anything, when not recording, after disposal, or
            // when the frame is negative.
            if(!IsRecording||outputFrame<0||Volatile.Read(ref disposed)!=0)return false;
            await Send(CommandKind.Mark,outputFrame).ConfigureAwait(false); return true;
        }finally{controls.Release();}
    }
    internal async Task FlushAsync()
    {
        await controls.WaitAsync().ConfigureAwait(false);
        try{ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed)!=0,this);await Send(CommandKind.Flush).ConfigureAwait(false);}finally{controls.Release();}
    }
    public async ValueTask DisposeAsync()
    {
        await controls.WaitAsync().ConfigureAwait(false);
        try
        {
            if(Interlocked.Exchange(ref disposed,1)!=0)return;
            // Join and the disposal of wake run even if Exit completes with an error, so the
            // worker's failure surfaces to the caller.
            await QuiesceAsync().ConfigureAwait(false); try{await Send(CommandKind.Exit).ConfigureAwait(false);}finally{worker.Join(); wake.Dispose();}
        }finally{controls.Release();}
    }
    private BetaRecordingSession? session; private BetaRecordingSession? completedSession;
    /// <summary>
    /// session is cleared before Complete is called, so a throwing Complete is not retried, and
    /// completedSession is set only on success.
    /// </summary>
    private void Finish(string reason){if(session is null)return; var completing=session; session=null; completing.Complete(reason,DroppedPackets); completedSession=completing;}
    private void Work()
    {
        var running=true;
        while(running)
        {
            // At most one command or one slot is handled per pass. A command whose fence has not
            // been reached waits while slots drain.
            if(commands.TryPeek(out var command)&&Volatile.Read(ref consumed)>=command.Fence)
            {
                commands.TryDequeue(out _);
                try
                {
                    switch(command.Kind)
                    {
                        // Start resets the fault, the drop count and the output clock, so a new
                        // session begins clean after a failed one.
                        case CommandKind.Start: completedSession=null; Volatile.Write(ref fault,0);Interlocked.Exchange(ref dropped,0);
                            session=new BetaRecordingSession(directory,version,limits); sessionCounted=false; recordingGroups.Add(session.Folder); Volatile.Write(ref ownedGroups,recordingGroups.ToArray()); lastAudioEnd=-1;break;
                        case CommandKind.Stop: Finish(((Fault)Volatile.Read(ref fault)).ToString()); completedSession?.Complete(((Fault)Volatile.Read(ref fault)).ToString(),DroppedPackets);break;
                        case CommandKind.Mark: session?.Mark(command.Frame);break;
                        case CommandKind.Flush: session?.Flush();break;
                        // With no fault the recorded reason is "exit". Otherwise it is the fault
                        // name, such as "QueueFull".
                        case CommandKind.Exit:string exitReason=((Fault)Volatile.Read(ref fault)).ToString();Finish(exitReason=="None"?"exit":exitReason);completedSession?.Complete(exitReason,DroppedPackets);running=false;break;
                    }
                    command.Completion.TrySetResult(true);
                }
                catch(BetaRecordingLimitException error)
                {
                    // Command failures pass false because no audio packet was lost.
                    Fail(Fault.StorageLimit,false);BestEffortFinish();command.Completion.TrySetException(error);Notify(error.Message);
                }
                catch(Exception error)
                {
                    Fail(Fault.FileWrite,false);BestEffortFinish();command.Completion.TrySetException(error);Notify("录音失败："+error.Message);
                    if(command.Kind==CommandKind.Exit)running=false;
                }
                continue;
            }
            var read=Volatile.Read(ref consumed);
            if(read<Volatile.Read(ref published))
            {
                var slot=slots[read%slots.Length];
                try
                {
                    // Packets drained while no session exists are counted as dropped.
                    if(session is not null)
                    {
                        if(slot.IsGap)session.Gap(slot.Gap);
                        else
                        {
                            // The finally block counts the session once its first frames are
                            // captured, even if this write then throws. RecordingChanged fires
                            // once per session, and handler exceptions are ignored.
                            try{session.Audio(slot.Original,slot.Processed,slot.Metadata);}
                            finally{if(!sessionCounted&&session.CapturedFrames>0){sessionCounted=true;Interlocked.Increment(ref recordingCount);try{RecordingChanged?.Invoke();}catch{}}}
                        }
                    }else Interlocked.Increment(ref dropped);
                }
                catch(BetaRecordingLimitException error)
                {
                    Fail(Fault.StorageLimit);BestEffortFinish();Notify(error.Message);
                }
                catch(Exception error)
                {
                    Fail(Fault.FileWrite);BestEffortFinish();Notify("录音失败："+error.Message);
                }
                finally
                {
                    // consumed advances even when the write failed, so the slot is freed and
                    // producers are not blocked by a broken session.
                    Volatile.Write(ref consumed,read+1);
                }
                continue;
            }
            // After the ring is empty, a latched fault with a still-open session is finalized
            // once. Finish clears session, so the notice is not repeated.
            if(Volatile.Read(ref fault)!=0&&session is not null&&Volatile.Read(ref producerActive)==0)
            {
                var reason=((Fault)Volatile.Read(ref fault)).ToString();
                BestEffortFinish();
                Notify("录音已停止："+reason+"；两路同时停止，播放继续运行。");
            }
            // Producers never signal wake, so queued audio is picked up within this 2 ms timeout.
            wake.WaitOne(2);
        }
    }
    /// <summary>
    /// If sealing fails, the error becomes a notice instead of stopping the worker loop.
    /// </summary>
    private void BestEffortFinish(){try{Finish(((Fault)Volatile.Read(ref fault)).ToString());}catch(Exception error){Notify("录音封存失败："+error.Message+"；原文件仍在本机。");}}
    /// <summary>
    /// Exceptions from Notice handlers are swallowed so that they cannot end the worker thread.
    /// </summary>
    private void Notify(string message){try{Notice?.Invoke(message);}catch{}}
}
