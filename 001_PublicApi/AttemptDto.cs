/*
 * Immutable record for one JSON attempt payload, mapped to camelCase names. All five members are
 * required, so System.Text.Json deserialization throws when any of them is missing.
 */
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi;

public sealed record AttemptDto
{
    [JsonPropertyName("attemptId")] public required string AttemptId { get; init; }
    [JsonPropertyName("pollToken")] public required string PollToken { get; init; }
    [JsonPropertyName("authorizeUrl")] public required string AuthorizeUrl { get; init; }
    [JsonPropertyName("expiresAt")] public required long ExpiresAt { get; init; }
    [JsonPropertyName("pollAfterSeconds")] public required long PollAfterSeconds { get; init; }
}
