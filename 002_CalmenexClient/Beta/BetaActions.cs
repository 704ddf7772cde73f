/*
 * Each action owns one bit, from 1 for `CheckEnvironment` to 1 << 14, so a set of actions combines
 * with bitwise OR and `None` means the empty set.
 */
namespace Calmenex.Beta;

/// <summary>页面动作使用一组稳定比特。</summary>
[Flags]
internal enum BetaActions
{
    None = 0,
    CheckEnvironment = 1 << 0,
    AgreeCable = 1 << 1,
    SkipCable = 1 << 2,
    Cancel = 1 << 3,
    ConfirmRouting = 1 << 4,
    RefreshService = 1 << 5,
    Login = 1 << 6,
    RefreshLease = 1 << 7,
    Redeem = 1 << 8,
    CheckUpdates = 1 << 9,
    ConnectAudio = 1 << 10,
    Logout = 1 << 11,
    ContactSupport = 1 << 12,
    Continue = 1 << 13,
    OpenLegacyGuide = 1 << 14,
}
