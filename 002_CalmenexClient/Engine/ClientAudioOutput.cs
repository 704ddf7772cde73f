/*
 * Renders audio through a shared-mode, event-driven WASAPI client. Init fixes the format and sizes
 * a staging buffer, and Play starts one MTA thread running Run. Run prefills the whole device
 * buffer and starts the client. On each device event it then refills the free frames until stop is
 * set, the provider returns nothing, or an error occurs. For a ProductionProvider, each read gets
 * a deadline computed from the frames scheduled so far. Stop wakes and joins the thread, and
 * Dispose stops it before releasing the client.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Calmenex.Engine;

/// <summary>
/// Event-driven WASAPI renderer owned by one MTA thread.
/// </summary>
internal sealed class ClientAudioOutput:IDisposable
{
    private readonly AudioClient client;
    private readonly AutoResetEvent ready=new(false);
    private readonly object control=new();
    internal readonly AudioThreadRegistration Scheduling;
    private IWaveProvider? provider;
    private Thread? worker;
    private byte[] bytes=[];
    private int capacity,blockAlign,sampleRate,stop,disposed;
    private long readOrigin,scheduledFrames;
    private bool initialized;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;
    internal bool SilentSubmission{get;set;}

    public ClientAudioOutput(MMDevice device,Spsc<RtEvent>? events=null)
    {
        client=device.AudioClient;
        Scheduling=new(events,"mmcss_render_enter","mmcss_render_exit");
    }

    public void Init(IWaveProvider source)
    {
        lock(control){
            ObjectDisposedException.ThrowIf(disposed!=0,this);
            if(initialized)throw new InvalidOperationException("Output already initialized.");
            WaveFormat format=source.WaveFormat;blockAlign=format.BlockAlign;sampleRate=format.SampleRate;
            // 200000 is in 100 ns units, which requests a 20 ms buffer. The actual size is read
            // from BufferSize afterwards, in frames.
            client.Initialize(AudioClientShareMode.Shared,AudioClientStreamFlags.EventCallback|
                AudioClientStreamFlags.AutoConvertPcm|
                AudioClientStreamFlags.SrcDefaultQuality,200000,0,format,Guid.Empty);
            client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
            capacity=client.BufferSize;bytes=new byte[capacity*blockAlign];provider=source;
            if(source is ProductionProvider production)production.ExternalReadCompletion=true;
            initialized=true;
        }
    }

    public void Play()
    {
        lock(control){
            ObjectDisposedException.ThrowIf(disposed!=0,this);
            if(!initialized)throw new InvalidOperationException("Output not initialized.");
            if(worker?.IsAlive==true)return;
            // Resetting the origin makes each new run measure its deadlines from its own first
            // fill.
            Volatile.Write(ref stop,0);readOrigin=scheduledFrames=0;
            worker=new(Run){IsBackground=true,Name="client-render-owner"};worker.SetApartmentState(ApartmentState.MTA);worker.Start();
        }
    }

    private bool Fill(AudioRenderClient render,int frames)
    {
        int requested=frames*blockAlign;
        if(provider is ProductionProvider playout)
        {
            if(readOrigin==0)readOrigin=Stopwatch.GetTimestamp();
            scheduledFrames+=frames;
            // The deadline is the origin plus the audio time scheduled so far. At 48000 Hz with a
            // 10 MHz Stopwatch, 960 frames give origin + 200000 ticks, which is 20 ms.
            playout.ReadDeadlineQpc=readOrigin+scheduledFrames*Stopwatch.Frequency/sampleRate;
            playout.DeadlineSource=ReadDeadlineSource.RenderFrameSchedule;
        }
        int filled;
        try{filled=provider!.Read(bytes,0,requested);}
        finally{if(provider is ProductionProvider completion)completion.CompleteRead();}
        if(filled<0||filled>requested||filled%blockAlign!=0)throw new InvalidOperationException("Invalid audio provider length.");
        // The short tail is zeroed so stale bytes from an earlier fill are never rendered.
        if(filled<requested)Array.Clear(bytes,filled,requested-filled);
        nint destination=render.GetBuffer(frames);
        try{Marshal.Copy(bytes,0,destination,requested);}
        finally{render.ReleaseBuffer(frames,SilentSubmission||filled==0?AudioClientBufferFlags.Silent:AudioClientBufferFlags.None);}
        // A zero-length read ends playback. If the prefill gets nothing, the client is never
        // started.
        return filled!=0;
    }

    private void Run()
    {
        Exception? fault=null;bool entered=false,started=false;
        try{
            AudioRenderClient render=client.AudioRenderClient;
            Scheduling.Enter();entered=true;
            if(Fill(render,capacity)){client.Start();started=true;while(Volatile.Read(ref stop)==0){
                // A 3 s wait without an event throws. The stop flag is checked again because Stop
                // signals the same event to wake the loop.
                if(!ready.WaitOne(3000))throw new TimeoutException("WASAPI render event timeout.");if(Volatile.Read(ref stop)!=0)break;
                // padding here is the free space: capacity minus the frames still queued.
                int padding=capacity-client.CurrentPadding;
                if(padding>0&&!Fill(render,padding))break;
            }}
        }catch(Exception ex){fault=ex;}
        finally{
            // Stop and Reset are called only if the client was started, and fault keeps the first
            // exception.
            try{if(started){client.Stop();client.Reset();}}catch(Exception ex){fault??=ex;}
            finally{if(entered)Scheduling.Exit();}
        }
        // The event is raised on the render thread, with a null exception when playback ended
        // normally.
        PlaybackStopped?.Invoke(this,new(fault));
    }

    public void Stop()
    {
        Thread? active;lock(control){Volatile.Write(ref stop,1);ready.Set();active=worker;}
        // The join is skipped when Stop is called on the render thread itself, for example from a
        // PlaybackStopped handler, since a thread cannot join itself.
        if(active is not null&&!ReferenceEquals(active,Thread.CurrentThread))active.Join();
    }

    public void Dispose()
    {
        if(ReferenceEquals(Thread.CurrentThread,worker))throw new InvalidOperationException("Output disposal belongs to the control thread.");
        // The exchange makes disposal run once, and Stop joins the worker before the client and
        // event are disposed.
        if(Interlocked.Exchange(ref disposed,1)!=0)return;Stop();client.Dispose();ready.Dispose();
    }
}
