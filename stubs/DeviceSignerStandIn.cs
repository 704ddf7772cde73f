// Stands in for the native device signer (NativeDeviceRequestSigner over calmenex_authorized_dsp.dll's ep_n1_device_*):
// a P-256 device key held in memory that signs D2 proof digests (P1363 r||s) for the one deployment it was made for.
using System.Security.Cryptography;
using Calmenex.PublicApi;

namespace Calmenex.Stubs;

internal sealed class DeviceSignerStandIn(ApiConfiguration deployment) : IDeviceRequestSigner, IDisposable
{
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string PublicKeySpki => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    public string DeviceId => DeviceProof.Hash(key.ExportSubjectPublicKeyInfo());

    public ValueTask<byte[]> SignSha256Async(ApiConfiguration target, ReadOnlyMemory<byte> digest, CancellationToken cancellationToken)
    {
        if (target != deployment || digest.Length != 32) throw new InvalidOperationException("Device signer deployment/digest mismatch");
        return ValueTask.FromResult(key.SignHash(digest.Span, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public void Dispose() => key.Dispose();
}
