/*
 * Entitlement JSON record. Status, server time and reminder lead are required, while expiry and
 * frozen seconds are nullable and stay null when the JSON leaves them out.
 */
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi;

public sealed record EntitlementDto
{
    [JsonPropertyName("status")] public required string Status { get; init; }
    [JsonPropertyName("expiresAt")] public long? ExpiresAt { get; init; }
    [JsonPropertyName("frozenSeconds")] public long? FrozenSeconds { get; init; }
    [JsonPropertyName("serverTime")] public required long ServerTime { get; init; }
    [JsonPropertyName("expiryReminderLeadSeconds")] public required long ExpiryReminderLeadSeconds { get; init; }
}
