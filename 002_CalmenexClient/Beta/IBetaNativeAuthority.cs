/*
 * The native authority binds to a user and session token, begins lease challenges, accepts or
 * fails a request by id with an int result, revokes, and projects host state. The route configures
 * controls, starts on named input and output devices, joins, and releases after running a
 * callback.
 */
using Calmenex.Engine;

namespace Calmenex.Beta;

internal interface IBetaNativeAuthority : Calmenex.PublicApi.IDeviceRequestSigner
{
    Calmenex.PublicApi.FeatureDevice Device { get; }
    void Bind(ulong user, string sessionToken);
    LeaseChallenge Begin();
    int Accept(ulong request, string credential);
    int Failure(ulong request, bool revoked);
    void Revoke();
    HostProjection Project();
}

internal interface IC20Route : IAsyncDisposable
{
    IBetaDebugContext? DebugContext { get; }
    void SetHostFactory(Func<IHostAudio> factory);
    ControlReceipt? Configure(ProductionControls controls);
    HostProjection? State { get; }
    Presentation.GameConnectionEvidence Evidence(string headphone);
    void Start(string input, string output);
    void Join();
    /// <summary>释放宿主前先执行给定回调。</summary>
    Task ReleaseAsync(Func<Task> beforeHostDestroy);
}
