/*
 * Connects as the client end of two named pipes named by a bootstrap connection: a command channel
 * and a "-view" channel that carries only Read commands. The process on the other end of each pipe
 * is checked against the parent process id. Call holds a per-channel semaphore, writes one
 * request, reads one reply and checks that it matches. It then passes the reply to Accept, which
 * keeps only the newest revision and raises ReplyReceived. A transport, timeout or parse failure
 * disposes both pipes, marks the client disposed and surfaces as a BetaAccountException.
 */
using Calmenex.Beta;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Calmenex.Presentation;

internal sealed class C20RpcClient : IAsyncDisposable
{
    private readonly NamedPipeClientStream pipe;
    private readonly NamedPipeClientStream viewPipe;
    /// <summary>
    /// Non-Read commands hold this gate on the command pipe. Read commands hold the views gate on
    /// the view pipe, so a long command does not block reads.
    /// </summary>
    private readonly SemaphoreSlim requests = new(1, 1);
    private readonly SemaphoreSlim views = new(1, 1);
    private readonly object replies = new();
    /// <summary>
    /// Both channels share one sequence counter, and it is incremented atomically, so no two
    /// requests carry the same number.
    /// </summary>
    private long sequence; private volatile bool disposed;
    private C20Reply last;
    internal C20Reply Last { get { lock (replies) return last; } }
    internal event Action<C20Reply>? ReplyReceived;
    internal event Action? Disconnected;

    internal C20RpcClient(C20Connection connection)
    {
        // The name must be the prefix plus exactly 32 characters, the length of the Guid "N"
        // string that C20RpcHost appends. The parent pid must be positive.
        if (!connection.Pipe.StartsWith("calmenex-c20-", StringComparison.Ordinal)
            || connection.Pipe.Length != "calmenex-c20-".Length + 32 || connection.ParentPid <= 0)
            throw new IOException("Invalid C20 bootstrap");
        pipe = new(".", connection.Pipe, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        viewPipe = new(".", connection.Pipe + "-view", PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            // One 10-second budget covers both connects. A timeout or a failed peer check disposes
            // both pipes before rethrowing.
            using var connected = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            pipe.ConnectAsync(connected.Token).GetAwaiter().GetResult();
            PresentationChannel.VerifyPeer(pipe, connection.ParentPid);
            viewPipe.ConnectAsync(connected.Token).GetAwaiter().GetResult();
            PresentationChannel.VerifyPeer(viewPipe, connection.ParentPid);
        }
        catch { pipe.Dispose(); viewPipe.Dispose(); throw; }
    }

    internal async Task<C20Reply> Call(C20Command command, BetaPageAction? action = null,
        C20Login? login = null, C20Password? password = null, string? value = null, CancellationToken ct = default)
    {
        if (disposed) throw new BetaAccountException("连接已中断，请重新打开客户端", false);
        var gate = command == C20Command.Read ? views : requests;
        var channel = command == C20Command.Read ? viewPipe : pipe;
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Read commands get 3 seconds, all others 90. Either limit, or the caller's token,
            // cancels both the write and the read.
            timeout.CancelAfter(TimeSpan.FromSeconds(command == C20Command.Read ? 3 : 90));
            var request = new C20Request(Interlocked.Increment(ref sequence), command, action, login, password, value);
            C20Frames.Validate(request);
            await C20Frames.Write(channel, request, timeout.Token).ConfigureAwait(false);
            var reply = await C20Frames.Read<C20Reply>(channel, timeout.Token).ConfigureAwait(false);
            // A reply that does not echo the request sequence, has no pages or has a non-positive
            // revision means the stream is out of step. The IOException falls into the catch below
            // and tears the connection down.
            if (reply.Sequence != request.Sequence || reply.Pages is null || reply.Revision <= 0)
                throw new IOException("C20 acknowledgement mismatch");
            // The reply is accepted before its error is checked, so a failed command still updates
            // Last.
            Accept(reply);
            // BetaAccountException is not in the catch filter below, so a remote error reaches the
            // caller and the connection stays open.
            if (reply.Error is { } remote) throw new BetaAccountException(remote.Message, remote.Field, remote.Code, remote.Status);
            return reply;
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException or ObjectDisposedException)
        {
            // Disconnected is raised only by a call that found the client not yet disposed.
            bool first = !disposed; disposed = true;
            pipe.Dispose(); viewPipe.Dispose(); if (first) Disconnected?.Invoke();
            throw new BetaAccountException("连接已中断，请重新打开客户端", false);
        }
        finally { gate.Release(); }
    }

    internal void Accept(C20Reply reply)
    {
        // Replies from both channels race here. If Last has revision 7 and a reply with revision 5
        // arrives, it is dropped. Handlers run inside the lock.
        lock (replies)
            if (last is null || reply.Revision > last.Revision)
            {
                last = reply;
                ReplyReceived?.Invoke(reply);
            }
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        // Taking both gates waits until any call in progress has released its channel, so a pipe
        // is not disposed mid-frame.
        await requests.WaitAsync().ConfigureAwait(false);
        await views.WaitAsync().ConfigureAwait(false);
        try { pipe.Dispose(); viewPipe.Dispose(); }
        finally { views.Release(); requests.Release(); }
    }
}
