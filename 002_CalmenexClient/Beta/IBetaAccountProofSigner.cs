/*
 * Exposes the device identity together with an asynchronous digest signature made for a given API
 * deployment configuration.
 */
using System.Security.Cryptography;
using Calmenex.Engine;
using Calmenex.PublicApi;

namespace Calmenex.Beta;

/// <summary>登录、注册、重置共用的签名边界。</summary>
internal interface IBetaAccountProofSigner
{
    FeatureDevice Device { get; }
    ValueTask<byte[]> SignDigestAsync(ApiConfiguration deployment, ReadOnlyMemory<byte> digest, CancellationToken ct);
}
