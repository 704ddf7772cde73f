/*
 * Runs the beta debug session: a recorder is attached to the context's audio sink, and its notices
 * and recording-state changes are relayed to subscribers. Starting and stopping recording,
 * marking, export and disposal all queue on one semaphore, so they never overlap. Export stops
 * recording, has the context flush a snapshot into a fresh staging folder, and packages the result
 * on the thread pool.
 */
using Calmenex.Engine;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Calmenex.BetaDebug;

sealed class BetaDebugController:IAsyncDisposable,IBetaDebugActions
{
    readonly IBetaDebugContext context;
    readonly string version;
    readonly BetaDebugMetadata metadata;
    /// <summary>
    /// actions serialises every recorder operation, so for example an export never runs while a
    /// stop or mark is in progress.
    /// </summary>
    readonly SemaphoreSlim actions=new(1,1);
    readonly BetaDebugRecorder recorder;
    BetaDebugWindow? window;
    bool disposed;
    public bool IsRecording=>recorder.IsRecording;
    public int RecordingCount=>recorder.RecordingCount;
    public event Action? RecordingChanged;
    public event Action<string>? Notice;
    internal BetaDebugController(IBetaDebugContext context,string applicationVersion,BetaDebugMetadata? metadata=null)
    {
        this.context=context;
        version=applicationVersion;
        this.metadata=metadata??new(applicationVersion);
        recorder=new(context.SessionDirectory,version);
        try{context.AttachAudioSink(recorder);}
        catch{recorder.DisposeAsync().AsTask().GetAwaiter().GetResult();throw;}
        // Event relays are wired only after the attach has succeeded.
        recorder.Notice+=RelayNotice;recorder.RecordingChanged+=RelayRecordingChanged;
    }
    public async Task PrepareExportAsync()
    {
        await actions.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            await recorder.StopAsync().ConfigureAwait(false);
            // The change event fires even if recording was already stopped.
            RelayRecordingChanged();
        }
        finally{actions.Release();}
    }
    internal void ShowWindow()
    {
        ObjectDisposedException.ThrowIf(disposed,this);
        // The window is created on first use and then reused for every later call.
        window??=new BetaDebugWindow(this);
        window.Show();window.Activate();
    }
    public async Task ToggleRecordingAsync()
    {
        await actions.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            if(IsRecording)await recorder.StopAsync().ConfigureAwait(false);else await recorder.StartAsync().ConfigureAwait(false);
            RelayRecordingChanged();
        }finally{actions.Release();}
    }
    public async Task<bool> MarkAsync()
    {
        await actions.WaitAsync().ConfigureAwait(false);
        // After disposal, Mark returns false instead of throwing. Each mark is stamped with the
        // context's current output frame.
        try{return disposed?false:await recorder.MarkAsync(context.OutputFrame).ConfigureAwait(false);}
        finally{actions.Release();}
    }
    public async Task<BetaDebugExportResult> ExportAsync(string destination,CancellationToken cancellationToken=default)
    {
        await actions.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            // Recording is stopped first so that the exported recordings are complete.
            await recorder.StopAsync().ConfigureAwait(false);
            // A new GUID per export keeps each staging folder separate within the session
            // directory.
            var staging=Path.Combine(context.SessionDirectory,"beta-debug-snapshots",Guid.NewGuid().ToString("N"));
            // Links are checked for before the staging folder is created.
            BetaDebugFiles.EnsureNoLinks(staging);Directory.CreateDirectory(staging);
            var snapshot=await context.FlushAndSnapshotAsync(staging,cancellationToken).ConfigureAwait(false);
            // Packaging runs on the thread pool, capped at BetaDebugExport.MaxBytes, and includes
            // the recorder's recording groups.
            return await Task.Run(()=>BetaDebugExport.Export(recorder.DirectoryPath,snapshot,staging,destination,version,BetaDebugExport.MaxBytes,cancellationToken,metadata,recorder.RecordingGroups),cancellationToken).ConfigureAwait(false);
        }finally{actions.Release();}
    }
    public async ValueTask DisposeAsync()
    {
        await actions.WaitAsync().ConfigureAwait(false);
        try
        {
            // Repeated disposal returns without doing anything.
            if(disposed)return;
            disposed=true;
            await recorder.DisposeAsync().ConfigureAwait(false);
            // Handlers are unsubscribed only after the recorder has been disposed, so notices
            // raised during its shutdown still reach subscribers.
            recorder.Notice-=RelayNotice;recorder.RecordingChanged-=RelayRecordingChanged;
            // Shutdown is called on the window's own dispatcher thread.
            if(window is not null)await window.Dispatcher.InvokeAsync(window.Shutdown);
        }finally{actions.Release();}
    }
    /// <summary>
    /// Each notice passes through BetaDebugFiles.Text before it is raised.
    /// </summary>
    void RelayNotice(string text)=>Notice?.Invoke(BetaDebugFiles.Text(text));
    void RelayRecordingChanged()=>RecordingChanged?.Invoke();
}
