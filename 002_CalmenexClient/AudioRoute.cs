/*
 * Routes audio from a supported virtual cable input to a separate headphone output, either through
 * a local DSP chain or through a hosted production processor when LocalHostFactory is set. Capture
 * callbacks buffer PCM and publish accepted byte counts to a start gate. A background thread waits
 * on that gate and starts playback under the control lock only if the gate is still the current
 * one. Real-time code posts events into two bounded queues, which a one-second timer drains into
 * the log under the same lock. Teardown always joins capture, the starter thread and output before
 * releasing the processor and diagnostics, and the disposed flag lets disposal run only once.
 */
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Calmenex.Engine;
using Calmenex.Presentation;
using Calmenex.GameIdentity;
using Calmenex.PublicApi;

namespace Calmenex;

internal sealed class AudioRoute : IDisposable {
    Calmenex.Engine.ClientLoopbackCapture? capture;
    Calmenex.Engine.ClientAudioOutput? output;
    DspProvider? dsp;
    readonly AudioLog log=new(null,1048576);
    readonly Calmenex.Engine.StateReadDiagnostics stateReads=Calmenex.Engine.StateReadDiagnostics.Current;
    /// <summary>
    /// Guards the processor, diagnostics, start-gate checks and every drain, so timer drains,
    /// control changes and evidence reads never interleave.
    /// </summary>
    readonly object control=new();
    readonly Timer telemetry;
    /// <summary>
    /// Each queue holds up to 8192 events, and events that do not fit are counted as drops and
    /// reported in the buffer_counts log line.
    /// </summary>
    readonly Spsc<RtEvent> captureEvents=new(8192);
    readonly Spsc<RtEvent> renderEvents=new(8192);
    ObservedInput? observed;
    /// <summary>
    /// flags keeps the low four bits of the last SetFlags value so a later Start can apply them;
    /// overflows counts capture chunks that could not be fully buffered.
    /// </summary>
    int flags;long overflows;
    /// <summary>Engine-owned diagnostic context closed with this audio route.</summary>
    internal BetaDebugContext DebugContext { get; }=new(Calmenex.Engine.ClientSession.Current.Root);
    Calmenex.Engine.CaptureStartGate? startGate;Thread? outputStarter;
    /// <summary>Locally hosted production; null only during compatibility/capability tests and stopped states.</summary>
    Calmenex.Engine.ProductionProcessor? production;
    Calmenex.Engine.ProductionDiagnostics? diagnostics;
    Calmenex.Engine.CaptureIngress? ingress;
    /// <summary>
    /// disposed moves from 0 to 1 through Interlocked.Exchange, so only the first call to Dispose
    /// or DisposeBetaAsync does any work.
    /// </summary>
    bool outputStarted;int disposed;
    /// <summary>
    /// These hold the last RenderedFrames value seen by an evidence read and the Stopwatch
    /// timestamp at which it last changed.
    /// </summary>
    RouteSignal? routeSignal;long lastEvidenceRender,lastRenderProgress;
    MMDevice? inputDevice,outputDevice;
    /// <summary>Host-starting external factory used by tests/composition; absent in compatibility mode.</summary>
    internal Func<Calmenex.Engine.IHostAudio>? LocalHostFactory{get;set;}
    internal Calmenex.Engine.EnvironmentReport? EnvironmentStatus{get;private set;}
    internal HostProjection? ProductionState{get{lock(control)return production?.Project();}}
    /// <summary>
    /// True from the moment capture exists until the gate-triggered Play succeeds.
    /// </summary>
    internal bool WaitingForInput=>capture!=null&&!outputStarted;
    internal string ExportProblemBundle(string destination){lock(control){diagnostics?.Flush(production?.Project());return ClientProblemBundle.Export(Calmenex.Engine.ClientSession.Current,destination);}}
    public PublicApi.NativeAudioAuthority? Authority{get;set;}
    /// <summary>Urgent controls publish immediately; optional diagnostics are drained on this one-second timer.</summary>
    public AudioRoute(){
        DebugContext.SnapshotLogs=log.SnapshotAsync;
        // The first tick comes one second after construction, and the timer repeats every second
        // until disposal waits it out.
        telemetry=new(_=>Drain(),null,1000,1000);Calmenex.Engine.ClientLifetime.Register(this);
    }
    /// <summary>
    /// Exceptions are recorded rather than rethrown so a failing drain cannot escape the timer
    /// callback.
    /// </summary>
    void Drain(){try{DrainCore();}catch(Exception e){
            stateReads.Failure("AudioRoute.Drain", e);
        }}
    void DrainCore(){lock(control){
        dsp?.Processor.Drain(log);
        diagnostics?.Flush(production?.Project());
        if(production!=null)DebugContext.CaptureOverflows(Interlocked.Read(ref overflows));
        DrainEvents(captureEvents);DrainEvents(renderEvents);
        if(observed!=null&&dsp!=null)log.Event("buffer_counts",$"session={dsp.Processor.Session} underloads={observed.Episodes} silenceBytes={observed.MissingBytes} overflowOccurrences={Interlocked.Read(ref overflows)} captureEventDrops={captureEvents.Dropped} renderEventDrops={renderEvents.Dropped}");
    }}
    /// <summary>
    /// silence_inserted events are removed from the queue but never written to the log.
    /// </summary>
    void DrainEvents(Spsc<RtEvent> events){while(events.Take(out var ev))if(ev.Kind!="silence_inserted")log.Event(ev.Kind,$"session={dsp?.Processor.Session} nearFrame={ev.InputFrame} observedUtc={AudioClock.Utc(ev.Timestamp):O} value={ev.Value} extra={ev.Extra}");}
    public string? Failure{get;private set;}
    public bool Running=>capture!=null&&output!=null&&outputStarted&&Failure==null;

    /// <summary>Starts exactly one 48 kHz capture/render pair, then starts the render branch after demand.</summary>
    public void Start(string inputId,string outputId){
        // Both endpoints are validated before Stop, so a rejected request leaves any running route
        // untouched; the input must classify as a supported cable and the output must not be a
        // cable at all.
        if(inputId==outputId)throw new InvalidOperationException("游戏入口和输出耳机不能相同。");
        if(!CableIdentity.Supported(CableIdentity.Identify(inputId)))throw new InvalidOperationException("未识别到官方 VB-CABLE 或 Hi-Fi Cable；请检查安装或驱动冲突。 ");
        if(CableIdentity.Identify(outputId)!=CableIdentity.Kind.Other)throw new InvalidOperationException("输出必须选择耳机，不能选择虚拟线。 ");
        // The disposed check comes after Stop, so a Start on a disposed route still tears down,
        // then throws.
        Stop();Failure=null;ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed)!=0,this);
        try{using var enumerator=new MMDeviceEnumerator();
            inputDevice=enumerator.GetDevice(inputId);outputDevice=enumerator.GetDevice(outputId);
            EnvironmentStatus=Calmenex.Engine.EnvironmentCheck.Read(inputId,outputId);
            capture=new Calmenex.Engine.ClientLoopbackCapture(inputDevice,captureEvents);
            // The production path builds its own buffering and output, so the local DSP setup
            // below is skipped.
            if(LocalHostFactory!=null){StartProduction();return;}
            // With DiscardOnBufferOverflow false, AddSamples throws once the 200 ms buffer is
            // full, and the capture handler counts that as an overflow. With ReadFully false,
            // reads return only buffered data instead of padding with silence.
            var buffer=new BufferedWaveProvider(capture.WaveFormat)
                {BufferDuration=TimeSpan.FromMilliseconds(200),DiscardOnBufferOverflow=false,ReadFully=false};
            observed=new(buffer,renderEvents,()=>dsp?.Processor.Frame??0);
            var source=observed.ToSampleProvider();
            // Only the sample rate is converted; a non-stereo source is rejected.
            if(source.WaveFormat.Channels!=2)throw new InvalidOperationException("游戏虚拟通道必须设置为双声道。");
            if(source.WaveFormat.SampleRate!=48000)source=new WdlResamplingSampleProvider(source,48000);
            PublicApi.NativeLease? owned=null;string? authorityFailure=null;
            // A missing or throwing authority still lets the DSP be built, carrying the failure
            // text; the detach callback exists only when a lease was obtained.
            try{owned=Authority?.Attach();if(owned==null)authorityFailure="Native authority is not configured";}
            catch(Exception e){authorityFailure=e.Message;}
            // Flags set before Start are pushed into the newly built processor here.
            dsp=new(source,new(owned,owned==null?null:()=>Authority!.Detach(owned),authorityFailure),renderEvents);dsp.Processor.SetFlags((uint)Volatile.Read(ref flags));
            log.Event("dll_load",dsp.Processor.Available?$"session={dsp.Processor.Session} accepted scope=formal-client-candidate fieldVerdict=PENDING_USER latency={dsp.Processor.LatencyFrames}":"failed; delayed-original fallback; "+dsp.Processor.LoadFailure);
            output=new(outputDevice,renderEvents);output.Init(dsp.ToWaveProvider());
            // The gate must exist before the capture handler is attached, because that handler
            // publishes into it.
            var gate=NewStartGate();
            capture.DataAvailable+=(bytes,count)=>{try{buffer.AddSamples(bytes,0,count);gate.Publish(count);}
                catch(InvalidOperationException){Interlocked.Increment(ref overflows);captureEvents.Put(new("capture_overflow",dsp?.Processor.Frame??0,Stopwatch.GetTimestamp(),-1,0));}};
            capture.RecordingStopped+=(_,e)=>{if(e.Exception!=null){Failure="游戏入口失败："+e.Exception.Message;log.Event("device_capture_error",e.Exception.ToString());}};
            output.PlaybackStopped+=(_,e)=>{if(e.Exception!=null){Failure="耳机输出失败："+e.Exception.Message;log.Event("device_output_error",e.Exception.ToString());}};
            // The starter thread is launched before recording begins, so it is already waiting
            // when the first PCM chunk is published.
            BeginOutputAfterPcm(gate);
            capture.StartRecording();
        }catch(Exception e){Failure="连接失败："+e.Message;log.Event("route_start_error",e.ToString());Stop();throw;}
    }
    Calmenex.Engine.CaptureStartGate NewStartGate()=>startGate=new();
    /// <summary>
    /// An infinite wait returns false when the gate is cancelled, and the thread then exits without
    /// playing. Under the lock, a gate replaced by a later Start, or one that refuses to start,
    /// also prevents Play. The output is captured in selected before the thread starts, so later
    /// changes to the field do not affect it.
    /// </summary>
    void BeginOutputAfterPcm(Calmenex.Engine.CaptureStartGate gate){var selected=output!;void Start(){if(!gate.Wait(-1))return;lock(control){if(!ReferenceEquals(startGate,gate)||!gate.CanStart)return;try{selected.Play();outputStarted=true;log.Event("output_started","first accepted PCM; additionalPrefillFrames=0");}catch(Exception e){Failure="耳机输出失败："+e.Message;log.Event("device_output_error",e.GetType().Name);}}}
        outputStarter=new(Start){IsBackground=true,Name="client-output-start"};outputStarter.Start();}

    void StartProduction(){var format=capture!.WaveFormat;
        // Unlike the local path, no resampling or channel conversion is done here.
        if(format.SampleRate!=48000||format.Channels!=2)throw new InvalidOperationException("虚拟通道必须为 48kHz 双声道；不会改系统设置。");
        ingress=new(format);diagnostics=new(Calmenex.Engine.ClientSession.Current.NewAudioSession());routeSignal=new(format);
        var localHost=LocalHostFactory!();
        try{production=new(localHost,diagnostics,DebugContext,EnvironmentStatus);}catch{localHost.Dispose();throw;}
        // Flag bit 8 sets the first control, bit 2 the second, bit 1 selects Plus12 boost and bit
        // 4 selects Strong protection; for example, flags 5 gives false, false, Plus12, Strong.
        SetProductionControls(new((flags&8)!=0,(flags&2)!=0,(flags&1)!=0?BoostStep.Plus12:BoostStep.Off,(flags&4)!=0?ProtectionStep.Strong:ProtectionStep.Off));
        // DefaultDevicePeriod is in 100 ns units, so 100000 becomes 10 ms.
        var provider=new ProductionProvider(ingress.ToSampleProvider(),ingress,production,diagnostics){DevicePeriodMs=outputDevice!.AudioClient.DefaultDevicePeriod/10000.0};
        AudioCallbackPreparation.Prepare(provider,production,localHost);
        output=new(outputDevice!,renderEvents);output.Init(provider);
        // Local copies keep the handlers tied to this session's ingress, signal and gate even
        // after ReleaseHost clears the fields.
        var gate=NewStartGate();var acceptedIngress=ingress;var signal=routeSignal;
        // Add returns the number of bytes it dropped, and only accepted bytes reach the signal and
        // the gate; for example, 3840 bytes with 640 dropped publishes 3200 and increments
        // overflows once.
        capture.DataAvailable+=(bytes,count)=>{var dropped=acceptedIngress.Add(bytes,0,count);if(dropped>0)Interlocked.Increment(ref overflows);signal.Accept(bytes,count-dropped);gate.Publish(count-dropped);};
        capture.RecordingStopped+=(_,e)=>{if(e.Exception!=null){Failure="游戏入口失败："+e.Exception.GetType().Name;acceptedIngress.Invalidate();}};
        output.PlaybackStopped+=(_,e)=>{if(e.Exception!=null)Failure="耳机输出失败："+e.Exception.GetType().Name;};
        BeginOutputAfterPcm(gate);capture.StartRecording();}

    /// <summary>
    /// Returns null when no production processor is running.
    /// </summary>
    internal ControlReceipt? SetProductionControls(ProductionControls value){lock(control)return production?.Configure(value.Validate());}
    /// <summary>Returns Running only as producer liveness; UI code must append consumer evidence separately.</summary>
    internal GameConnectionEvidence ReadGameConnectionEvidence(GameIdentityCache identities,string selectedHeadphoneId)
    {
        MMDevice? input, output; RouteSignal? signal; ProductionProcessor? runtime;
        // Fields are read and lastEvidenceRender is updated under the lock. Any missing input
        // returns the default evidence, and step names the stage that threw, for the failure
        // record.
        lock (control)
        {
            input = inputDevice; output = outputDevice; signal = routeSignal; runtime = production;
            if (input == null || output == null || signal == null || runtime == null || identities == null || string.IsNullOrEmpty(selectedHeadphoneId))
            {
                stateReads.Missing("AudioRoute.ReadGameConnectionEvidence.inputs", "route_or_selection_unavailable");
                return default;
            }
            string step = "AudioRoute.ReadGameConnectionEvidence.input_state";
            try
            {
                var inputActive = input.State == DeviceState.Active;
                step = "AudioRoute.ReadGameConnectionEvidence.input_identity";
                var inputId = input.ID;
                if (!inputActive || string.IsNullOrEmpty(inputId) || !CableIdentity.Supported(CableIdentity.Identify(inputId)))
                    return default;
                var inputVirtual = true;
                step = "AudioRoute.ReadGameConnectionEvidence.output";
                var outputActive = output.State == DeviceState.Active && output.ID == selectedHeadphoneId;
                var now = Stopwatch.GetTimestamp();var rendered=runtime.RenderedFrames;
                // If RenderedFrames stays unchanged across reads, lastRenderProgress keeps its old
                // timestamp, so transporting turns false one second later.
                if(rendered!=lastEvidenceRender){lastEvidenceRender=rendered;lastRenderProgress=now;}
                var transporting = Running && outputActive && lastRenderProgress != 0 && now - lastRenderProgress < Stopwatch.Frequency;
                bool any = false, certified = false;
                bool resolutionFailed = false;
                step = "AudioRoute.ReadGameConnectionEvidence.sessions";
                foreach (var session in WindowsGameAudioSessions.Read(inputId, false))
                {
                    if (session.State != GameAudioSessionState.Active || session.SystemSounds) continue;
                    // Every active non-system session is observed and noticed, but only verified
                    // sessions count toward any and certified.
                    var diagnostic = GameSessionObserver.Observe(session.Pid, session.ProcessHResult, identities, null);
                    identities.Notice(session.Pid,
                        $"pid={session.Pid} pidHr=0x{session.ProcessHResult:X8} state={diagnostic.File.State} " +
                        $"query={diagnostic.Process.Failure}" +
                        $" queryError={diagnostic.Process.Error} trust={diagnostic.File.Trust?.WinTrustStatus} " +
                        $"failure={diagnostic.File.Failure??diagnostic.File.Trust?.Failure}",
                        value => log.Event("game_identity",value));
                    resolutionFailed |= diagnostic.IdentityUnresolved;
                    if (!diagnostic.Verified) continue;
                    // certified needs at least one verified session that is unmuted, with volume
                    // above zero and peak above zero.
                    any = true; certified |= !session.Muted && session.Volume > 0 && session.Peak > 0;
                }
                // Sequence is compared as a Stopwatch timestamp, where zero means no signal yet
                // and anything under one second counts as recent.
                var progress=signal.Sequence;var recent=progress!=0&&now-progress<Stopwatch.Frequency;
                // The first flag is true when a verified session was seen or no identity failed to
                // resolve; the age is zero when no signal has arrived.
                return new(any||!resolutionFailed,inputVirtual,outputActive,transporting,any,certified,recent,false,progress,
                    progress==0?TimeSpan.Zero:TimeSpan.FromSeconds(Math.Max(0,now-progress)/(double)Stopwatch.Frequency));
            }
            catch (Exception e)
            {
                stateReads.Failure(step, e);
                return default;
            }
        }
    }
    /// <summary>Host release must join all audio threads and complete one final exact consumption drain before Beta owns it.</summary>
    internal void JoinBeforeHostRelease(){JoinAudio();lock(control)Drain();}

    Func<bool> enhancementAllowed=()=>false;
    /// <summary>Production deep gate. Defaults closed; failed negotiation remains denied.</summary>
    public Func<bool> EnhancementAllowed
    {
        get=>Volatile.Read(ref enhancementAllowed);
        // A null value becomes an always-false gate, and the setter updates the current DSP
        // processor if one exists.
        set{var accepted=value??(()=>false);Volatile.Write(ref enhancementAllowed,accepted);if(dsp!=null)dsp.Processor.Allowed=accepted;}
    }
    /// <summary>Values 1/2/4 map to local BOOST/DIALOG/PROTECT.</summary>
    public void SetFlags(uint selected){Volatile.Write(ref flags,(int)selected&0xf);dsp?.Processor.SetFlags(selected);
        // Production controls use the same bit mapping as StartProduction.
        if(production!=null)SetProductionControls(new((selected&8u)!=0,(selected&2u)!=0,(selected&1u)!=0?BoostStep.Plus12:BoostStep.Off,(selected&4u)!=0?ProtectionStep.Strong:ProtectionStep.Off));}
    /// <summary>Request allowance alone does not claim that the deep DSP exists.</summary>
    public bool DspAvailable=>dsp?.Processor.Available==true||production is {Faulted:false}&&ProductionState?.ControlsApplied==true;
    public bool GameHasSignal(){if(inputDevice==null)return false;var sessions=inputDevice.AudioSessionManager;sessions.RefreshSessions();
        // Each session control is disposed after inspection; the method returns true on the first
        // session whose identifier contains either name fragment, case-insensitively, with a peak
        // above zero.
        for(int i=0;i<sessions.Sessions.Count;i++){using var control=sessions.Sessions[i];if(((control.GetSessionIdentifier??"").Contains("DeltaForce",StringComparison.OrdinalIgnoreCase)||(control.GetSessionIdentifier??"").Contains("delta_force",StringComparison.OrdinalIgnoreCase))&&control.AudioMeterInformation.MasterPeakValue>0f)return true;}return false;}

    /// <summary>
    /// Scheduling objects are taken before disposal so they can be summarised afterwards.
    /// Cancelling the gate first releases the starter thread's infinite wait, so Join cannot hang.
    /// The gate is disposed only after that thread has been joined, and stop errors are ignored so
    /// teardown always continues.
    /// </summary>
    void JoinAudio(){var capturePriority=capture?.Scheduling;var renderPriority=output?.Scheduling;
        startGate?.Cancel();try{capture?.StopRecording();}catch{}capture?.Dispose();capture=null;
        outputStarter?.Join();outputStarter=null;try{output?.Stop();}catch{}output?.Dispose();output=null;
        if(capturePriority!=null||renderPriority!=null)log.Event("mmcss_owner_summary",$"capture={capturePriority?.Snapshot()} render={renderPriority?.Snapshot()}");
        startGate?.Dispose();startGate=null;outputStarted=false;
        inputDevice?.Dispose();inputDevice=null;outputDevice?.Dispose();outputDevice=null;}
    /// <summary>
    /// The final drain runs before the processor is disposed, so queued events are still logged
    /// with its session.
    /// </summary>
    void ReleaseHost(){lock(control){Drain();dsp?.Processor.Dispose();dsp=null;observed=null;production?.Dispose();production=null;
        diagnostics?.Dispose();diagnostics=null;ingress=null;routeSignal=null;lastEvidenceRender=lastRenderProgress=0;}}
    /// <summary>
    /// Audio threads are joined first so nothing is still calling into the processor when it is
    /// released.
    /// </summary>
    void Stop(){JoinAudio();ReleaseHost();}

    /// <summary>Closes producers, joins audio, drains every accepted frame, explicitly ends the BetaStream, then stops Engine.</summary>
    internal async Task DisposeBetaAsync(Func<Task> beforeHostDestroy)
    {
        if(Interlocked.Exchange(ref disposed,1)!=0)return;
        // Disposing the timer with a wait handle blocks until any running callback finishes,
        // before audio is joined and the last drain runs.
        using(var wait=new ManualResetEvent(false)){telemetry.Dispose(wait);wait.WaitOne();}JoinAudio();lock(control)Drain();DebugContext.EndStream();
        // The finally block releases the host and log even if the callback or the context disposal
        // throws.
        try{await beforeHostDestroy();await DebugContext.DisposeAsync();}finally{ReleaseHost();log.Dispose();Calmenex.Engine.ClientLifetime.Unregister(this);}
    }
    public void Dispose()
    {
        if(Interlocked.Exchange(ref disposed,1)!=0)return;using(var wait=new ManualResetEvent(false)){telemetry.Dispose(wait);wait.WaitOne();}
        Stop();log.Dispose();Calmenex.Engine.ClientLifetime.Unregister(this);
    }
    /// <summary>
    /// Processes audio in blocks of up to 384 stereo frames, which is 768 floats, the size of the
    /// two scratch buffers. For example, a count of 1000 reads 768 floats and then 232 floats. The
    /// loop stops early when the source returns nothing, or when only one sample slot is left.
    /// </summary>
    internal sealed class DspProvider(ISampleProvider source,AudioProcessor processor,Spsc<RtEvent> events):ISampleProvider {
        public AudioProcessor Processor{get;}=processor;public WaveFormat WaveFormat=>WaveFormat.CreateIeeeFloatWaveFormat(48000,2);
        readonly float[] input=new float[768], result=new float[768];int lastPriority=int.MinValue;
        public int Read(float[] destination,int offset,int count){var start=Stopwatch.GetTimestamp();try{
                // lastPriority starts at int.MinValue, so the first callback always posts an
                // event; after that, events are posted only on a change.
                var priority=AudioThreadRegistration.Current?.Error??0;if(lastPriority!=priority){lastPriority=priority;events.Put(new("mmcss_pro_audio",Processor.Frame,start,priority,0));}
                int done=0;while(done<count){var frames=Math.Min(384,(count-done)/2);if(frames<=0)break;int read=source.Read(input,0,frames*2);if(read<=0)break;
                    Processor.Process(input,result,read,false);for(int i=0;i<read;i++)destination[offset+done+i]=result[i];done+=read;}
                // The callback duration is reported even when processing throws.
                return done;}finally{Processor.CallbackCompleted(Stopwatch.GetTimestamp()-start);}}
    }
}
