/*
 * Maps account and connection flags to one banner kind by fixed priority: one projection for
 * regular accounts, one for beta accounts, plus a helper that picks the beta banner text.
 */
using Calmenex.Beta;

namespace Calmenex.Presentation;

internal static class AccountBannerState
{
    /// <summary>
    /// Priority runs update, other computer, offline, then expiry. For example, a logged-in account
    /// with remainingDays 2 and a positive endsAt within the bound gives TrialEnding, while
    /// remainingDays 5 gives None.
    /// </summary>
    internal static AccountBannerKind Project(bool loggedIn, long remainingDays, long? endsAt, bool update, bool otherComputer, bool networkPause)
    {
        if (update) return AccountBannerKind.UpdateRequired;
        if (otherComputer) return AccountBannerKind.OtherComputer;
        if (networkPause) return AccountBannerKind.Offline;
        if (loggedIn && remainingDays == 0) return AccountBannerKind.Expired;
        return loggedIn && remainingDays is > 0 and <= 3 && endsAt is > 0 and <= 253402300799 ? AccountBannerKind.TrialEnding : AccountBannerKind.None;
    }

    internal static AccountBannerKind ProjectBeta(BetaAccountView account, bool update, bool networkPause)
    {
        if (update) return AccountBannerKind.UpdateRequired;
        // A "BETA_ENDED" revocation shows as Expired. It must be tested before the next line,
        // which turns any other non-null revocation code into OtherComputer.
        if (account.RevocationCode == "BETA_ENDED" || account.BetaEnded) return AccountBannerKind.Expired;
        if (account.RevocationCode != null) return AccountBannerKind.OtherComputer;
        if (networkPause) return AccountBannerKind.Offline;
        return account.LoggedIn && account.ExpiryReminder ? AccountBannerKind.TrialEnding : AccountBannerKind.None;
    }

    /// <summary>
    /// Text exists only for OtherComputer, and for TrialEnding when a profile is present. That text
    /// rewrites the cutoff label's prefix and appends a suffix.
    /// </summary>
    internal static string? BetaText(BetaAccountView account, AccountBannerKind kind) => kind switch
    {
        AccountBannerKind.OtherComputer => account.Error,
        AccountBannerKind.TrialEnding when account.BetaProfile != null => account.BetaProfile.CutoffLabel.Replace("内测截止", "内测将于") + "结束",
        _ => null
    };
}
