/*
 * Native host lifecycle states with explicit uint values 0–7 fixing each state's number, plus an
 * MMCSS registration interface returning a handle and error codes.
 */
namespace Calmenex.Engine;

/// <summary>原生宿主生命周期状态。</summary>
internal enum HostState : uint
{
    NoSession = 0, Pending = 1, Active = 2, Original = 3, Disconnected = 4, Revoked = 5,
    Invalid = 6, Expired = 7
}

/// <summary>MMCSS 登记接口。</summary>
internal interface IMmcssApi
{
    nint Register(out int error);
    bool Revert(nint handle, out int error);
    uint ThreadId { get; }
}
