using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Calmenex.Presentation;

/// <summary>Core side of the presentation pipe: answers the WPF child's requests from the core's binding.</summary>
internal sealed class PresentationChannel : IAsyncDisposable
{
    private readonly IClientPresentationBinding binding;
    private readonly NamedPipeServerStream pipe;
    private readonly CancellationTokenSource stop = new();
    private readonly TaskCompletionSource<int> peer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// A fresh pipe name for every channel; the child is told this name to connect.
    /// </summary>
    internal string Name { get; } = "calmenex-ui-" + Guid.NewGuid().ToString("N");
    internal Task Completion { get; }

    internal PresentationChannel(IClientPresentationBinding binding)
    {
        this.binding = binding;
        // One instance only, so exactly one client can connect. CurrentUserOnly limits connections
        // to this user.
        pipe = new(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // Serving starts at once but waits for Attach before it accepts a connection.
        Completion = Serve();
    }

    internal void Attach(int pid) => peer.TrySetResult(pid);

    private async Task Serve()
    {
        try
        {
            // The expected pid must be known before connecting, so the connected process can be
            // checked against the child.
            var expected = await peer.Task.WaitAsync(stop.Token).ConfigureAwait(false);
            await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
            VerifyPeer(pipe, expected, true);
            long previous = 0;
            while (!stop.IsCancellationRequested)
            {
                var request = await C20Frames.Read<PresentationRequest>(pipe, stop.Token).ConfigureAwait(false);
                // Sequences must strictly increase from above 0. A repeat or an out-of-order
                // request ends the session.
                if (request.Sequence <= previous) throw new IOException("Presentation sequence must advance");
                previous = request.Sequence;
                string? error = null;
                try
                {
                    switch (request.Command)
                    {
                        case PresentationCommand.Select: await binding.SelectAsync(request.Selection).ConfigureAwait(false); break;
                        case PresentationCommand.Headphone: await binding.SelectHeadphoneAsync(request.Headphone ?? "").ConfigureAwait(false); break;
                        case PresentationCommand.Banner: await binding.BannerActionAsync(request.Banner).ConfigureAwait(false); break;
                        // A binding without inventory support ignores the request but still
                        // replies. Read and Exit have no case and only return the current
                        // snapshot.
                        case PresentationCommand.Inventory when binding is IHeadphoneInventoryBinding inventory:
                            await inventory.ObserveHeadphonesAsync(request.Inventory ?? []).ConfigureAwait(false); break;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { error = ex.GetType().Name; }
                // Exit is answered like any request, then serving stops.
                var closed = request.Command == PresentationCommand.Exit;
                await C20Frames.Write(pipe, new PresentationReply(request.Sequence, binding.Read(), binding.GameAudioIsFlowing, closed, error), stop.Token).ConfigureAwait(false);
                if (closed) return;
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (IOException) { }
        catch (System.Text.Json.JsonException) { }
        finally { pipe.Dispose(); }
    }

    /// <summary>Throws when the other end of the pipe is not the expected process.</summary>
    internal static void VerifyPeer(PipeStream pipe, int expectedPid, bool server = false)
    {
        int actual;
        if (OperatingSystem.IsWindows())
        {
            // The server asks for the client's pid and the client asks for the server's.
            if (!(server ? GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid) : GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid)))
                throw new IOException("Pipe peer unavailable");
            actual = (int)pid;
        }
        else
        {
            // Three ints are read; the first is taken as the peer pid.
            var credentials = new int[3];
            var length = sizeof(int) * 3;
            if (getsockopt((int)pipe.SafePipeHandle.DangerousGetHandle(), 1, 17, credentials, ref length) != 0)
                throw new IOException("Pipe peer unavailable");
            actual = credentials[0];
        }
        if (actual != expectedPid) throw new IOException("Unexpected pipe peer");
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int option, int[] value, ref int length);

    /// <summary>
    /// Waits for Serve to end, which disposes the pipe, before the token source is disposed under
    /// it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        await Completion.ConfigureAwait(false);
        stop.Dispose();
    }
}
