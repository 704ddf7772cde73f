// Stands in for the engine's audio route (C20AudioRoute over AudioRoute: WASAPI capture of the virtual cable, the
// native engine host, playback to the headphones). There are no audio devices here: Start checks the pair as the real
// route does and makes the engine host from the factory; controls go to that host and the state is read from it.
// No audio flows, so no game evidence is ever observed.
using Calmenex.Beta;
using Calmenex.Engine;
using Calmenex.Presentation;

namespace Calmenex.Stubs;

internal sealed class RouteStandIn : IC20Route
{
    readonly object gate = new();
    Func<IHostAudio>? factory;
    IHostAudio? host;

    public IBetaDebugContext? DebugContext => null;
    public void SetHostFactory(Func<IHostAudio> factory) => this.factory = factory;
    public ControlReceipt? Configure(ProductionControls controls) { lock (gate) return host?.Configure(controls.Validate()); }
    public HostProjection? State { get { lock (gate) return host?.Project(); } }
    public GameConnectionEvidence Evidence(string headphone) => default;

    public void Start(string input, string output)
    {
        if (input == output) throw new InvalidOperationException("游戏入口和输出耳机不能相同。");
        var next = (factory ?? throw new InvalidOperationException("No engine host factory"))();
        lock (gate) { host?.Dispose(); host = next; }
    }

    public void Join() { } // no capture or playback threads to stop; the host stays until Release

    public async Task ReleaseAsync(Func<Task> beforeHostDestroy)
    {
        await beforeHostDestroy();
        lock (gate) { host?.Dispose(); host = null; }
    }

    public ValueTask DisposeAsync() => new(ReleaseAsync(() => Task.CompletedTask));
}
