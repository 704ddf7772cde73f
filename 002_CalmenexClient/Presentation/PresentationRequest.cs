/*
 * Defines a presentation command request and its reply, both tagged with a Sequence number, the
 * reply carrying a snapshot and optional error text.
 */
namespace Calmenex.Presentation;

internal sealed record PresentationRequest(
    long Sequence,
    PresentationCommand Command,
    SoundSelection Selection = default,
    string? Headphone = null,
    AccountBannerKind Banner = AccountBannerKind.None,
    HeadphoneChoice[]? Inventory = null);

internal sealed record PresentationReply(
    long Sequence,
    PresentationSnapshot Snapshot,
    bool GameAudioIsFlowing,
    bool Closed = false,
    string? Error = null);
