using System.IO.Pipes;

namespace Calmenex.Presentation;

/// <summary>Presentation child side of the presentation pipe: the core's binding as the WPF pages see it.</summary>
internal sealed class RemotePresentationBinding : IClientPresentationBinding, IHeadphoneInventoryBinding
{
    private readonly NamedPipeClientStream pipe;
    /// <summary>
    /// One request on the pipe at a time, so each reply belongs to the request just written.
    /// </summary>
    private readonly SemaphoreSlim calls = new(1, 1);
    private PresentationReply last;
    private long sequence;
    private Task? refresh;
    internal bool Closed { get; private set; }

    internal RemotePresentationBinding(string name, int parentPid)
    {
        pipe = new(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            // Waits up to 10 s for the core. On any failure the pipe is disposed and the error
            // rethrown.
            pipe.Connect(10000);
            PresentationChannel.VerifyPeer(pipe, parentPid);
            // A blocking first Read, so last holds a snapshot before any page asks for one.
            last = Call(new(++sequence, PresentationCommand.Read)).GetAwaiter().GetResult();
        }
        catch { pipe.Dispose(); throw; }
    }

    public PresentationSnapshot Read()
    {
        // Returns the cached snapshot at once and starts at most one background refresh; the newer
        // value shows on a later call.
        if (!Closed && refresh is null or { IsCompleted: true }) refresh = Send(PresentationCommand.Read);
        return last.Snapshot;
    }
    public bool GameAudioIsFlowing => last.GameAudioIsFlowing;
    public Task SelectAsync(SoundSelection selection) => Send(PresentationCommand.Select, selection);
    public Task SelectHeadphoneAsync(string id) => Send(PresentationCommand.Headphone, headphone: id);
    public Task BannerActionAsync(AccountBannerKind kind) => Send(PresentationCommand.Banner, banner: kind);
    public Task ObserveHeadphonesAsync(HeadphoneChoice[] devices) => Send(PresentationCommand.Inventory, inventory: devices);

    private async Task Send(PresentationCommand command, SoundSelection selection = default, string? headphone = null,
        AccountBannerKind banner = AccountBannerKind.None, HeadphoneChoice[]? inventory = null)
    {
        if (Closed) return;
        await calls.WaitAsync().ConfigureAwait(false);
        // Closed is checked again after taking the lock. A reply error is rethrown to the caller,
        // while transport and parse errors mark the binding closed and are swallowed.
        try { if (!Closed && (last = await Call(new(Interlocked.Increment(ref sequence), command, selection, headphone, banner, inventory)).ConfigureAwait(false)).Error is { } error) throw new InvalidOperationException(error); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or System.Text.Json.JsonException) { Closed = true; }
        finally { calls.Release(); }
    }

    private async Task<PresentationReply> Call(PresentationRequest request)
    {
        // The 10 s budget covers the write and the read together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await C20Frames.Write(pipe, request, timeout.Token).ConfigureAwait(false);
        var reply = await C20Frames.Read<PresentationReply>(pipe, timeout.Token).ConfigureAwait(false);
        if (reply.Sequence != request.Sequence) throw new IOException("Presentation acknowledgement mismatch");
        if (reply.Closed) Closed = true;
        return reply;
    }

    public async ValueTask DisposeAsync()
    {
        // Tells the core to stop serving. This does nothing if already closed.
        await Send(PresentationCommand.Exit).ConfigureAwait(false);
        Closed = true;
        pipe.Dispose();
    }
}
