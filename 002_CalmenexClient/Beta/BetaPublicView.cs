/*
 * Two immutable positional records carry snapshots of beta account state and of public content
 * such as bootstrap data, announcements, tutorial text and service status.
 */
using System.Windows.Media.Animation;
using Calmenex.PublicApi;

namespace Calmenex.Beta;

/// <summary>
/// UserId and ExpiresAt are nullable, and the last six parameters default to false or null, so they
/// may be omitted.
/// </summary>
internal sealed record BetaAccountView(
    bool LoggedIn,
    long? UserId,
    long RemainingDays,
    long? ExpiresAt,
    bool ExpiryReminder,
    string MembershipText,
    bool RedeemVisible,
    bool PaymentVisible,
    string DeletionNotice,
    bool Busy,
    string? Error,
    bool LoginBusy = false,
    bool LeaseBusy = false,
    BetaAccountProfile? BetaProfile = null,
    string? RevocationCode = null,
    bool BetaEnded = false,
    bool IsBetaAccount = false);

/// <summary>
/// Only Busy has a default, false.
/// </summary>
internal sealed record BetaPublicView(
    FeatureBootstrapDto Bootstrap,
    AnnouncementsDto Announcements,
    string Tutorial,
    bool TutorialFallback,
    ServiceStatus ServiceStatus,
    bool StatusStale,
    string? Error,
    bool Busy = false);
