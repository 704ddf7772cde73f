using System.Security.Cryptography;
using Calmenex.Engine;
using Calmenex.PublicApi;

namespace Calmenex.Beta;

/// <summary>登录、注册、重置共用的签名边界。</summary>
internal interface IBetaAccountProofSigner
{
    BetaAccountDevice Device { get; }
    ValueTask<byte[]> SignDigestAsync(BetaAccountDeployment deployment, ReadOnlyMemory<byte> digest, CancellationToken ct);
}
