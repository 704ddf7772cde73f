/*
 * Immutable JSON shape for a session result: a token and its expiry, the user, and the entitlement
 * and trial details. Every member is required, so object initializers must set each one.
 */
namespace Calmenex.PublicApi;

public sealed record SessionResultDto
{
    [System.Text.Json.Serialization.JsonPropertyName("sessionToken")]
    public required string SessionToken { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("sessionExpiresAt")]
    public required long SessionExpiresAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("user")]
    public required global::Calmenex.PublicApi.UserDto User { get; init; }

    /// <summary>
    /// Entitlement and trial appear here and again inside User, and nothing in this record keeps
    /// the two copies in step.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("entitlement")]
    public required global::Calmenex.PublicApi.EntitlementDto Entitlement { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("trial")]
    public required global::Calmenex.PublicApi.TrialDto Trial { get; init; }
}
