/*
 * Serves the host end of two single-instance named pipes: a command pipe and a read-only "-view"
 * pipe. Both loops start in the constructor but wait until AttachPeer supplies the UI process id.
 * Each then accepts a connection, verifies the peer and reads requests in order. It checks
 * validation, the read-only rule and a strictly increasing sequence, then dispatches the command
 * to the core. Every request gets one reply built by Snapshot, which stamps a revision shared by
 * both pipes. Core failures become an error inside the reply. Protocol or transport failures end
 * that pipe's loop and dispose it. DisposeCore cancels the stop token and awaits both loops.
 */
using Calmenex.Beta;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Calmenex.Presentation;

internal sealed class C20RpcHost : IAsyncDisposable
{
    private readonly BetaClientCore core;
    private readonly CancellationTokenSource stop = new();
    private readonly NamedPipeServerStream pipe;
    private readonly NamedPipeServerStream viewPipe;
    /// <summary>
    /// Continuations run asynchronously, so the serve loops resume off the thread that calls
    /// AttachPeer.
    /// </summary>
    private readonly TaskCompletionSource<int> peer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object snapshots = new();
    private readonly Task server;
    /// <summary>
    /// Incremented under the snapshots lock for replies on both pipes. The client's Accept drops
    /// any reply whose revision is not higher than the last one it kept.
    /// </summary>
    private long revision;
    private Task? disposal;
    internal C20Connection Connection { get; }
    internal int RejectedPeers => Volatile.Read(ref rejectedPeers);
    private string? notice;
    private int rejectedPeers;
    private readonly Engine.StateReadDiagnostics reads;
    private C20Reply lastSnapshot;

    internal C20RpcHost(BetaClientCore core)
    {
        this.core = core;
        reads = new(core.ReadDiagnosticDirectory);
        // The name is the prefix plus 32 hex digits, the exact form C20RpcClient checks, paired
        // with this process id as the expected parent.
        Connection = new("calmenex-c20-" + Guid.NewGuid().ToString("N"), Environment.ProcessId);
        pipe = new(Connection.Pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        viewPipe = new(Connection.Pipe + "-view", PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        core.DebugNotice += Notice;
        // Both loops begin immediately, but each blocks on peer.Task until AttachPeer runs or stop
        // is cancelled.
        server = Task.WhenAll(Serve(pipe, false), Serve(viewPipe, true));
    }

    private async Task Serve(NamedPipeServerStream pipe, bool viewOnly)
    {
        try
        {
            var expected = await peer.Task.WaitAsync(stop.Token).ConfigureAwait(false);
            while (!stop.IsCancellationRequested)
            {
                await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
                // A rejected peer is counted and disconnected, and the loop waits for the next
                // connection.
                try { PresentationChannel.VerifyPeer(pipe, expected, true); }
                catch (IOException) { Interlocked.Increment(ref rejectedPeers); pipe.Disconnect(); continue; }
                // The limit resets for each connection. Because the client shares one counter
                // across both pipes, each pipe sees gaps. For example, the command pipe may see 1,
                // 2, 5 while the view pipe sees 3, 4; only a repeat or a decrease is rejected.
                long previous = 0;
                while (!stop.IsCancellationRequested)
                {
                    var request = await C20Frames.Read<C20Request>(pipe, stop.Token).ConfigureAwait(false);
                    // The validation error is rethrown as IOException. Like the two checks below,
                    // it reaches the outer catch and ends this pipe's loop for good, with no
                    // reconnect.
                    try { C20Frames.Validate(request); } catch (BetaAccountException) { throw new IOException("Invalid C20 account fields"); }
                    if (viewOnly && request.Command != C20Command.Read) throw new IOException("C20 view channel is read-only");
                    if (request.Sequence <= previous) throw new IOException("C20 sequence must advance");
                    previous = request.Sequence;
                    C20Error? error = null;
                    bool marked = false; bool closed = false;
                    Calmenex.BetaDebug.BetaDebugExportResult? exported = null;
                    try
                    {
                        switch (request.Command)
                        {
                            case C20Command.Act:
                                await core.Act(request.Action!.Value, stop.Token).ConfigureAwait(false);
                                // ApplyUpdate marks the reply closed, and the loop returns after
                                // writing it.
                                closed = request.Action == BetaPageAction.ApplyUpdate; break;
                            case C20Command.Authenticate:
                                await core.Authenticate(request.Login!, stop.Token).ConfigureAwait(false); break;
                            case C20Command.Password:
                                await core.Password(request.Password!, stop.Token).ConfigureAwait(false); break;
                            case C20Command.Headphone:
                                await core.SelectHeadphoneAsync(request.Value).ConfigureAwait(false); break;
                            case C20Command.DebugToggle:
                                await core.ToggleRecording().ConfigureAwait(false); break;
                            case C20Command.DebugMark:
                                marked = await core.Mark().ConfigureAwait(false); break;
                            case C20Command.DebugPrepareExport:
                                await core.PrepareDebugExport().ConfigureAwait(false); break;
                            case C20Command.DebugExport:
                                exported = await core.Export(request.Value, stop.Token).ConfigureAwait(false);
                                break;
                        }
                    }
                    catch (BetaAccountException ex) { error = new(ex.PublicMessage, ex.Field, ex.Code, ex.Status); }
                    catch (Exception ex) when (!stop.IsCancellationRequested)
                    { error = new(BetaAccountFailure.Message(ex), BetaInputField.Form); }
                    // A reply is written even when error is set, so each request gets exactly one
                    // frame back.
                    await C20Frames.Write(pipe, Snapshot(request.Sequence, marked, exported, error, closed), stop.Token).ConfigureAwait(false);
                    if (closed) return;
                    error = null; exported = null;
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (IOException) { } catch (JsonException) { }
        finally { pipe.Dispose(); }
    }

    /// <summary>
    /// The lock orders revision numbers and lastSnapshot across both pipes. If reading the core
    /// throws, the failure is recorded and a fallback reply is built from ReadFailurePages and the
    /// last good notice and recording count. It still takes a new revision, so the client accepts
    /// it, but it does not replace lastSnapshot.
    /// </summary>
    private C20Reply Snapshot(long sequence, bool marked, Calmenex.BetaDebug.BetaDebugExportResult? exported, C20Error? error, bool closed)
    {
        lock (snapshots)
        {
            try
            {
                return lastSnapshot = new(sequence, core.Pages(), core.IsRecording, notice, marked, exported,
                    error, closed, ++revision, core.RecordingCount);
            }
            catch (Exception exception) { reads.Failure("C20RpcHost.Snapshot", exception); return new(sequence, core.ReadFailurePages, false, lastSnapshot?.Notice, false, null, error, closed, ++revision, lastSnapshot?.RecordingCount ?? 0); }
        }
    }
    /// <summary>
    /// Holds the latest debug notice passed through BetaDebugFiles.Text. Later snapshots carry it.
    /// </summary>
    private void Notice(string value) => notice = Calmenex.BetaDebug.BetaDebugFiles.Text(value);

    internal void AttachPeer(int pid)
    {
        // Zero, negative or this process's own id are refused.
        if (pid <= 0 || pid == Environment.ProcessId) throw new IOException("C20 UI peer");
        // Once a peer is set, a different pid throws. Repeating the same pid does nothing.
        if (peer.Task.IsCompleted && peer.Task.Result != pid) throw new IOException("C20 UI peer changed");
        peer.TrySetResult(pid);
    }

    /// <summary>
    /// The first call's task is cached, so later calls await the same shutdown.
    /// </summary>
    public ValueTask DisposeAsync() => new(disposal ??= DisposeCore());
    private async Task DisposeCore()
    {
        // Both loops are awaited before the notice handler is detached and stop is disposed, so no
        // loop uses the token after disposal.
        stop.Cancel(); await server.ConfigureAwait(false);
        core.DebugNotice -= Notice; stop.Dispose();
    }
}
