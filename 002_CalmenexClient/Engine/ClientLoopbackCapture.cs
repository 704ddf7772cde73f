/*
 * Captures what an audio device is playing, using WASAPI loopback in shared mode through NAudio,
 * on its own background MTA thread, and hands it out in chunks. StartRecording sets up the native
 * client once, with the chosen format and an event handle, sizes a reusable chunk buffer, and
 * starts the worker. The worker enters thread scheduling, waits on the event, drains packets into
 * the buffer, then raises RecordingStopped with any failure. StopRecording sets a flag, signals
 * the event and joins. The control lock guards format, setup and worker; stop and disposed use
 * Volatile or Interlocked.
 */
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Calmenex.PublicApi;

namespace Calmenex.Engine;

/// <summary>Client-local loopback owner; worker is an MTA thread.</summary>
sealed class ClientLoopbackCapture : IDisposable
{
    readonly AudioClient client;
    /// <summary>
    /// Signalled by the audio client when data is ready; StopRecording also sets it to wake the
    /// worker.
    /// </summary>
    readonly AutoResetEvent ready = new(false);
    readonly object control = new();
    Thread? worker;
    /// <summary>
    /// Ints so they can be used with Volatile and Interlocked; nonzero means set.
    /// </summary>
    int stop, disposed;
    bool initialized;
    WaveFormat format;
    /// <summary>
    /// One array is reused for every chunk, so handlers see valid data only for the given count
    /// during the call and must copy what they keep.
    /// </summary>
    byte[] buffer = [];
    internal readonly AudioThreadRegistration Scheduling;
    public event Action<byte[], int>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public ClientLoopbackCapture(MMDevice device, Spsc<RtEvent>? events = null)
    {
        client = device.AudioClient;
        format = client.MixFormat.AsStandardWaveFormat();
        Scheduling = new AudioThreadRegistration(events, "mmcss_capture_enter", "mmcss_capture_exit");
    }

    /// <summary>Configure before StartRecording; the first start initializes the native client.</summary>
    public WaveFormat WaveFormat
    {
        get => format;
        // The format is frozen once the native client is set up, even after a stop.
        set { lock (control) { if (initialized) throw new InvalidOperationException("Cannot change a running capture format."); format = value; } }
    }

    public void StartRecording()
    {
        lock (control)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            if (worker?.IsAlive == true) throw new InvalidOperationException("Capture already running.");
            if (!initialized)
            {
                // Buffer duration 200_000 is in 100-ns units, i.e. 20 ms. AutoConvertPcm lets a
                // format differing from the mix format be converted by the engine.
                client.Initialize(AudioClientShareMode.Shared,
                    AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback |
                    AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                    200_000, 0, format, Guid.Empty);
                // The raw handle is used without a reference count; the event is disposed only
                // after the worker has stopped.
                client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
                // BufferSize is in frames; times BlockAlign gives bytes, e.g. 960 frames at 8
                // bytes each is 7680 bytes.
                buffer = new byte[client.BufferSize * format.BlockAlign];
                initialized = true;
            }
            // Handlers are prepared before the worker starts, so the first callback does no JIT
            // work on the audio thread. Handlers added later are not prepared.
            foreach (var route in DataAvailable?.GetInvocationList() ?? [])
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(route);
            // Clearing the flag lets a capture restart after StopRecording.
            Volatile.Write(ref stop, 0);
            worker = new Thread(Run) { IsBackground = true, Name = "client-capture-owner" };
            worker.SetApartmentState(ApartmentState.MTA);
            worker.Start();
        }
    }

    void Run()
    {
        Exception? failure = null;
        bool mmcss = false, started = false;
        try
        {
            var capture = client.AudioCaptureClient;
            // The mmcss and started flags record which steps succeeded, so cleanup undoes only
            // those.
            Scheduling.Enter();
            mmcss = true;
            client.Start();
            started = true;
            while (Volatile.Read(ref stop) == 0)
            {
                // A 3-second timeout with no signal just rechecks the stop flag.
                if (!ready.WaitOne(3000)) continue;
                if (Volatile.Read(ref stop) != 0) break;
                int fill = 0; var packet = capture.GetNextPacketSize();
                while (packet != 0 && Volatile.Read(ref stop) == 0)
                {
                    // Every GetBuffer is paired with ReleaseBuffer in finally, even if copying or
                    // a handler throws.
                    var pointer = capture.GetBuffer(out var frames, out var flags);
                    try
                    {
                        // Overflow throws, ending the capture with that exception as the failure.
                        var bytes = checked(frames * format.BlockAlign);
                        for (int offset = 0; offset < bytes;)
                        {
                            // Copies in pieces bounded by free buffer space; e.g. buffer 7680,
                            // fill 7000, packet 1920: 680 bytes, a full-chunk event, then 1240
                            // bytes.
                            var amount = Math.Min(bytes - offset, buffer.Length - fill);
                            // Packets flagged silent are written as zeros instead of copied.
                            if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(buffer, fill, amount);
                            else Marshal.Copy(pointer + offset, buffer, fill, amount);
                            offset += amount; fill += amount;
                            if (fill == buffer.Length) { DataAvailable?.Invoke(buffer, fill); fill = 0; }
                        }
                    }
                    finally { capture.ReleaseBuffer(frames); }
                    packet = capture.GetNextPacketSize();
                }
                // After draining, the remainder is delivered, so a call may carry fewer bytes than
                // the buffer length.
                if (fill > 0) DataAvailable?.Invoke(buffer, fill);
            }
        }
        catch (Exception error) { failure = error; }
        finally
        {
            // Stop runs only if Start succeeded; its failure is reported only when nothing failed
            // before.
            try { if (started) client.Stop(); }
            catch (Exception error) { failure ??= error; }
            finally { if (mmcss) Scheduling.Exit(); }
        }
        // Raised on the worker after cleanup; the exception is null on a normal stop.
        RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
    }

    public void StopRecording()
    {
        Thread? owner;
        lock (control) { Volatile.Write(ref stop, 1); ready.Set(); owner = worker; }
        // The join is skipped on the worker itself, e.g. from a handler, since a thread cannot
        // join itself.
        if (owner != null && !ReferenceEquals(owner, Thread.CurrentThread)) owner.Join();
    }

    public void Dispose()
    {
        // Disposing on the worker would join itself and free the client it is using.
        if (ReferenceEquals(Thread.CurrentThread, worker))
            throw new InvalidOperationException("Capture disposal belongs to the control thread.");
        // Only the first Dispose does any work.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        StopRecording();
        client.Dispose();
        ready.Dispose();
    }
}
