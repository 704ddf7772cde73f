// Stands in for the native engine's authority (NativeHostIdentity over calmenex_host.dll's ep_host_* lease calls):
// the device key of DeviceSignerStandIn, the lease state machine (bind, challenge, failure, revoke) in memory.
// It accepts no credential, so a lease failure leaves it revoked or invalid on original sound: it grants no effect and no licence.
using System.Security.Cryptography;
using Calmenex.Beta;
using Calmenex.Engine;
using Calmenex.PublicApi;

namespace Calmenex.Stubs;

internal sealed class NativeAuthorityStandIn(ApiConfiguration deployment) : IBetaNativeAuthority, IDisposable
{
    readonly DeviceSignerStandIn signer = new(deployment);
    readonly object gate = new();
    HostState state = HostState.NoSession;
    ulong requests, pending;
    bool bound;

    public FeatureDevice Device => new(signer.DeviceId, signer.PublicKeySpki, signer.DeviceId);
    public string DeviceId => signer.DeviceId;
    public ValueTask<byte[]> SignSha256Async(ApiConfiguration target, ReadOnlyMemory<byte> digest, CancellationToken ct) => signer.SignSha256Async(target, digest, ct);

    public void Bind(ulong user, string sessionToken)
    {
        DeviceProof.Nonce(sessionToken);
        lock (gate) { bound = true; pending = 0; state = HostState.Pending; }
    }

    public LeaseChallenge Begin() { lock (gate) return new(pending = ++requests, RandomNumberGenerator.GetBytes(32)); }

    public int Accept(ulong request, string credential) { lock (gate) return request == pending ? 1 : 2; } // no credential is ever accepted

    public int Failure(ulong request, bool revoked)
    {
        lock (gate)
        {
            if (request != pending) return 2;
            pending = 0; state = revoked ? HostState.Revoked : HostState.Invalid;
            return 0;
        }
    }

    public void Revoke()
    {
        lock (gate) { if (!bound) return; pending = 0; state = HostState.Revoked; }
    }

    public HostProjection Project() { lock (gate) return new(state, 0, false, null, null); }

    public void Dispose() => signer.Dispose();
}
