/*
 * Wraps a native audio host as IHostAudio by forwarding each member to it, and wraps an AudioRoute
 * as IC20Route. The route wrapper owns a GameIdentityCache for reading connection evidence. The
 * host wrapper ties a BetaSession's lifetime to the host's own.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calmenex.Engine;
using Calmenex.GameIdentity;
using Calmenex.Presentation;
namespace Calmenex.Beta;
sealed class BetaAudioHost(NativeHost host, BetaSession session) : IHostAudio
{
    /// <summary>
    /// Set to 1 by the first Dispose, so teardown runs at most once even when Dispose calls race.
    /// </summary>
    int disposed;
    internal void PrepareAudioCalls()
    {
        host.PrepareAudioCalls();
        // Each forwarding path is called once with input the host must reject. Zero frames with
        // empty buffers must raise ArgumentOutOfRangeException. If the call returns instead, the
        // InvalidOperationException thrown inside the try is not caught and escapes.
        Func<float[], float[], int, int> process = Process;
        try { process(Array.Empty<float>(), Array.Empty<float>(), 0); throw new
                InvalidOperationException("Expected invalid empty process.");
        } catch (ArgumentOutOfRangeException) { }
        // A null diagnostics report must likewise raise ArgumentNullException.
        Action<ProductionDiagnostics> diagnostics = PublishDiagnostics;
        try { diagnostics(null!); throw new InvalidOperationException(
                "Expected invalid empty diagnostics.");
        } catch (ArgumentNullException) { }
    }
    public int LatencyFrames => host.LatencyFrames;
    public BetaOwnerState DebugOwnerState => host.DebugOwnerState;
    public object? DebugIdentity => host.DebugIdentity;
    public Action<HostProjection>? DebugAuthorizationObserver { set => host.DebugAuthorizationObserver = value; }
    public int Process(float[] input, float[] output, int frames) => host.Process(input, output, frames);
    public uint PartialFrames => host.PartialFrames;
    public int NotifyInputGap(ulong frames) => host.NotifyInputGap(frames);
    public HostProjection Project() => host.Project();
    public ControlReceipt Configure(ProductionControls value) => host.Configure(value);
    public void PublishDiagnostics(ProductionDiagnostics diagnostics) => host.PublishDiagnostics(diagnostics);
    public void AudioStopped() => host.AudioStopped();
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Audio stops first, then the session is disposed by blocking on its DisposeAsync. The
        // host is freed last, after the session's teardown completes.
        host.AudioStopped();
        session.DisposeAsync().GetAwaiter().GetResult();
        host.Dispose();
    }
}
sealed class C20AudioRoute : IC20Route
{
    readonly AudioRoute route = new();
    readonly GameIdentityCache identities = new(null, null);
    public IBetaDebugContext? DebugContext => route.DebugContext;
    public void SetHostFactory(Func<IHostAudio> factory) => route.LocalHostFactory = factory;
    public ControlReceipt? Configure(ProductionControls controls) => route.SetProductionControls(controls);
    public HostProjection? State => route.ProductionState;
    public GameConnectionEvidence Evidence(string headphone) => route.ReadGameConnectionEvidence(identities,
            headphone);
    public void Start(string input, string output) => route.Start(input, output);
    public void Join() => route.JoinBeforeHostRelease();
    /// <summary>
    /// Inside the route's release, the identity cache is disposed before the caller's callback
    /// runs.
    /// </summary>
    public Task ReleaseAsync(Func<Task> beforeHostDestroy) => route.DisposeBetaAsync(async () =>
    { await identities.DisposeAsync(); await beforeHostDestroy(); });
    public ValueTask DisposeAsync() => new(ReleaseAsync(() => Task.CompletedTask));
}
