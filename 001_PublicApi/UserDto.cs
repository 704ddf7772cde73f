/*
 * Immutable JSON shape for a user whose id, entitlement and trial must always be set, plus two
 * optional strings.
 */
namespace Calmenex.PublicApi;

public sealed record UserDto
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public required long Id { get; init; }

    /// <summary>
    /// This member and InvitationCode are neither required nor non-nullable, so either may be
    /// missing from JSON or an initializer and then holds null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("wechatMasked")]
    public string? WechatMasked { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("invitationCode")]
    public string? InvitationCode { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("entitlement")]
    public required global::Calmenex.PublicApi.EntitlementDto Entitlement { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("trial")]
    public required global::Calmenex.PublicApi.TrialDto Trial { get; init; }
}
