/*
 * Holds the immutable snapshot that presentation bindings return, plus a binding used when nothing
 * is configured. The snapshot's init properties let filters derive variants with with-expressions.
 */
#pragma warning disable CS1591
using System.Threading.Channels;
using Calmenex.Beta;

namespace Calmenex.Presentation
{
    /// <summary>
    /// The optional members default to no trial end, no keep-on-revocation, no banner text and no
    /// beta connection.
    /// </summary>
    internal readonly record struct PresentationSnapshot(
        bool LoggedIn,
        SoundDisplay Sound,
        AccountBannerKind Banner,
        long? TrialEndsAt = null,
        bool KeepMainOnRevocation = false,
        string? BannerText = null,
        C20Connection? BetaConnection = null)
    {
        public bool LoggedIn { get; init; } = LoggedIn;

        public SoundDisplay Sound { get; init; } = Sound;

        public AccountBannerKind Banner { get; init; } = Banner;

        public long? TrialEndsAt { get; init; } = TrialEndsAt;

        public bool KeepMainOnRevocation { get; init; } = KeepMainOnRevocation;

        public string? BannerText { get; init; } = BannerText;

        public C20Connection? BetaConnection { get; init; } = BetaConnection;
    }

    internal sealed class UnconfiguredPresentationBinding
        : IClientPresentationBinding, IAsyncDisposable
    {
        /// <summary>
        /// The unconfigured binding reports a logged-out state with no banner and a fixed sound
        /// display. Its BetaConnection is null, so BetaClientPagesComposition throws if built on
        /// it. Every action completes immediately without effect.
        /// </summary>
        public PresentationSnapshot Read() => new(
            false,
            new SoundDisplay(false, false, new SoundSelection(false, 2, 2), null, 3, false),
            AccountBannerKind.None);
        public bool GameAudioIsFlowing => false;
        public Task SelectAsync(SoundSelection value) => Task.CompletedTask;
        public Task SelectHeadphoneAsync(string id) => Task.CompletedTask;
        public Task BannerActionAsync(AccountBannerKind kind) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
