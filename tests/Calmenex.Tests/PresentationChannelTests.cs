/*
 * Runs the presentation binding over a named pipe: PresentationChannel serves a core binding to
 * one process id, and RemotePresentationBinding forwards each call to it and returns the results.
 * The tests cover the round trip of every command, an error thrown by the core crossing the pipe,
 * refusal of a peer with the wrong process id, and the checks on a single C20 frame. Attach must
 * be called before the remote end connects, and Completion finishes once that client has gone.
 */
using System.IO.Pipes;
using System.Text;
using Calmenex.Beta;
using Calmenex.Presentation;

namespace Calmenex.Tests;

public class PresentationChannelTests
{
    /// <summary>
    /// Records each call in order; Read reports LoggedIn after the first call and
    /// GameAudioIsFlowing after the second, so state changed by earlier calls can be seen through
    /// the pipe.
    /// </summary>
    private sealed class RecordingBinding : IClientPresentationBinding, IHeadphoneInventoryBinding
    {
        private readonly UnconfiguredPresentationBinding inner = new();
        internal readonly List<string> Calls = [];
        public PresentationSnapshot Read() => inner.Read() with { LoggedIn = Calls.Count > 0 };
        public bool GameAudioIsFlowing => Calls.Count > 1;
        public Task SelectAsync(SoundSelection selection) { Calls.Add("select:" + selection.FootstepLevel); return Task.CompletedTask; }
        /// <summary>
        /// An empty id throws, to test how an exception from the core reaches the remote caller.
        /// </summary>
        public Task SelectHeadphoneAsync(string id) { if (id == "") throw new InvalidOperationException(); Calls.Add("headphone:" + id); return Task.CompletedTask; }
        public Task BannerActionAsync(AccountBannerKind kind) { Calls.Add("banner:" + kind); return Task.CompletedTask; }
        public Task ObserveHeadphonesAsync(HeadphoneChoice[] devices) { Calls.Add("inventory:" + devices.Length); return Task.CompletedTask; }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task RemoteBindingCarriesEveryCommandToTheCoreBinding()
    {
        var unconfigured = new UnconfiguredPresentationBinding();
        await using (var plain = new PresentationChannel(unconfigured))
        {
            // The channel only serves the process id given to Attach; the test runs both ends, so
            // that is its own process.
            plain.Attach(Environment.ProcessId);
            var remotePlain = await Task.Run(() => new RemotePresentationBinding(plain.Name, Environment.ProcessId));
            // The snapshot read across the pipe must equal the one read locally, field by field.
            Assert.Equal(unconfigured.Read(), remotePlain.Read());
            await remotePlain.DisposeAsync();
        }

        var core = new RecordingBinding();
        var channel = new PresentationChannel(core);
        channel.Attach(Environment.ProcessId);
        var remote = await Task.Run(() => new RemotePresentationBinding(channel.Name, Environment.ProcessId));
        // No command has reached the core yet, so LoggedIn is still false.
        Assert.False(remote.Read().LoggedIn);
        await remote.SelectAsync(new SoundSelection(true, 4, 1));
        await remote.SelectHeadphoneAsync("{0.0.0.00000000}.{headphones}");
        await remote.BannerActionAsync(AccountBannerKind.Expired);
        await remote.ObserveHeadphonesAsync([new HeadphoneChoice("a", "A", true)]);
        // Every command arrives once, in the order it was sent, with its arguments intact.
        Assert.Equal(["select:4", "headphone:{0.0.0.00000000}.{headphones}", "banner:Expired", "inventory:1"], core.Calls);
        // The core's exception type reaches the caller, and the channel stays open afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => remote.SelectHeadphoneAsync(""));
        Assert.False(remote.Closed);
        Assert.True(remote.Read().LoggedIn);
        Assert.True(remote.GameAudioIsFlowing);
        await remote.DisposeAsync();
        Assert.True(remote.Closed);
        // The channel's Completion finishes after the client disposes; the wait is capped at five
        // seconds so a hang fails the test.
        await channel.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        await channel.DisposeAsync();
    }

    [Fact]
    public async Task PipeFromAnotherProcessIsRefused()
    {
        var channel = new PresentationChannel(new RecordingBinding());
        // The channel expects a process id other than this one, so the connection is refused with
        // an IOException.
        channel.Attach(Environment.ProcessId + 100000);
        await Assert.ThrowsAsync<IOException>(() => Task.Run(() => new RemotePresentationBinding(channel.Name, Environment.ProcessId)));
        await channel.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        await channel.DisposeAsync();

        var name = "calmenex-test-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        // VerifyPeer compares the process at the other end of a connected pipe with the expected
        // id; the server end passes true, and a wrong id throws IOException.
        PresentationChannel.VerifyPeer(client, Environment.ProcessId);
        PresentationChannel.VerifyPeer(server, Environment.ProcessId, true);
        Assert.Throws<IOException>(() => PresentationChannel.VerifyPeer(client, Environment.ProcessId + 1));
    }

    [Fact]
    public async Task C20FramesRefuseDuplicateKeysStaleSequencesAndRedeem()
    {
        using var stream = new MemoryStream();
        var json = Encoding.UTF8.GetBytes("{\"Sequence\":1,\"Sequence\":2,\"Command\":0}");
        // A frame is a four-byte length in BitConverter's byte order, followed by that many bytes
        // of UTF-8 JSON.
        stream.Write(BitConverter.GetBytes(json.Length)); stream.Write(json); stream.Position = 0;
        // The JSON gives the Sequence key twice, and Read refuses it instead of keeping either
        // value.
        await Assert.ThrowsAsync<IOException>(() => C20Frames.Read<C20Request>(stream, default));
        C20Frames.Validate(new C20Request(1, C20Command.Act, BetaPageAction.Recheck));
        // Sequence 0 is refused, a Redeem action is refused, and Act with no action is refused;
        // sequence 1 with Recheck passes.
        Assert.Throws<IOException>(() => C20Frames.Validate(new C20Request(0, C20Command.Act, BetaPageAction.Recheck)));
        Assert.Throws<IOException>(() => C20Frames.Validate(new C20Request(2, C20Command.Act, BetaPageAction.Redeem)));
        Assert.Throws<IOException>(() => C20Frames.Validate(new C20Request(3, C20Command.Act)));
    }
}
