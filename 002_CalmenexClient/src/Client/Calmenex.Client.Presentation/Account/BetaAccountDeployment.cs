namespace Calmenex.Beta;

/// <summary>签名设备的公开身份（与原生设备一致）。</summary>
internal sealed record BetaAccountDevice(string DeviceId, string PublicKeySpki, string DeviceFingerprint);

/// <summary>内测账号服务所在的部署（环境 + 授权主机）。</summary>
internal sealed record BetaAccountDeployment(string Environment, string Authority);
