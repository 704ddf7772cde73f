/*
 * Binding surfaces between the beta pages and their controller: observing the headphone inventory,
 * attaching a presentation peer by process id, reaching the sound page, storing sound preferences,
 * login modes and guide targets. `IBetaPagesBinding` reads a state snapshot and dispatches a
 * `BetaPageAction` with an optional string value. It also routes output selection, authentication,
 * password changes, the auto-start setting and feedback.
 */
using Calmenex.Beta;

namespace Calmenex.Presentation;

internal interface IHeadphoneInventoryBinding
{
    Task ObserveHeadphonesAsync(HeadphoneChoice[] devices);
}

internal interface IClientPresentationPeerBinding
{
    void AttachPresentationPeer(int pid);
}

internal interface IClientSoundPageBinding
{
    SoundPage Sound { get; }
}

internal interface ISoundPreferencesStore { SoundPreferences Load(); void Save(SoundPreferences value); }

internal enum BetaLoginMode { Login, Register, Reset }

internal enum BetaGuideTarget { Headphones, EnableEffects }

internal enum BetaPageAction
{
    Recheck, InstallCable, SkipCable, RetryService, PrepareGuideBridge, ConfirmRouting, RefreshAccount, Redeem,
    Logout, CheckUpdates, ApplyUpdate, ManualCableGuide, RepairCableNames, DownloadUpdate, RestoreCable
}

internal interface IBetaPagesBinding
{
    BetaPagesState Read();
    Task ActAsync(BetaPageAction action, string? value = null, CancellationToken ct = default);
    Task SelectOutputAsync(string id, CancellationToken ct = default);
    Task AuthenticateAsync(BetaAccountRequest request, CancellationToken ct = default);
    Task ChangePasswordAsync(BetaPasswordChangeRequest request, CancellationToken ct = default);
    void SetAutoStart(bool enabled);
    void OpenFeedback();
}
