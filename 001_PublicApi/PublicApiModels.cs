/*
 * Defines immutable, sealed record types that carry API data as JSON through System.Text.Json,
 * each property mapped to a fixed camelCase name by JsonPropertyName so renaming a C# property
 * does not change the wire format. Members marked required must be set in object initializers, and
 * on deserialization a JSON object lacking one is rejected instead of yielding a default. Nullable
 * members may be absent or null.
 */
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi;

/// <summary>
/// Only Status is required, so a JSON body containing just "status" deserializes with Stage null.
/// </summary>
public sealed record HealthDto
{
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("stage")]
    public string? Stage { get; init; }
}

public sealed record PlanDto
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("revision")]
    public required long Revision { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("priceFen")]
    public required long PriceFen { get; init; }

    [JsonPropertyName("days")]
    public required long Days { get; init; }

    [JsonPropertyName("currency")]
    public required string Currency { get; init; }
}

/// <summary>
/// Every member is required, including the nested EntitlementDto under "entitlement", so omitting
/// any of the seven properties makes deserialization fail.
/// </summary>
public sealed record LeaseDto
{
    [JsonPropertyName("payload")]
    public required string Payload { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }

    [JsonPropertyName("wrappedKey")]
    public required string WrappedKey { get; init; }

    [JsonPropertyName("sealedParams")]
    public required string SealedParams { get; init; }

    [JsonPropertyName("announcementsVersion")]
    public required long AnnouncementsVersion { get; init; }

    [JsonPropertyName("tutorialVersion")]
    public required long TutorialVersion { get; init; }

    [JsonPropertyName("entitlement")]
    public required EntitlementDto Entitlement { get; init; }
}

/// <summary>
/// PaidAt is the one optional member, so an unpaid order can serialize it as null while CreatedAt
/// and ExpiresAt must always be present.
/// </summary>
public sealed record OrderDto
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("planId")]
    public required string PlanId { get; init; }

    [JsonPropertyName("revision")]
    public required long Revision { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("priceFen")]
    public required long PriceFen { get; init; }

    [JsonPropertyName("days")]
    public required long Days { get; init; }

    [JsonPropertyName("currency")]
    public required string Currency { get; init; }

    [JsonPropertyName("channel")]
    public required string Channel { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("grantStatus")]
    public required string GrantStatus { get; init; }

    [JsonPropertyName("createdAt")]
    public required long CreatedAt { get; init; }

    [JsonPropertyName("expiresAt")]
    public required long ExpiresAt { get; init; }

    [JsonPropertyName("paidAt")]
    public long? PaidAt { get; init; }
}

/// <summary>
/// Record equality compares the Items array by reference, so two OrdersDto values holding equal
/// orders in separate arrays are not equal.
/// </summary>
public sealed record OrdersDto
{
    [JsonPropertyName("items")]
    public required OrderDto[] Items { get; init; }

    [JsonPropertyName("nextCursor")]
    public string? NextCursor { get; init; }
}

/// <summary>
/// Wraps a single required OrderDto together with the required Source and RetryAfterSeconds values.
/// </summary>
public sealed record OrderSyncDto
{
    [JsonPropertyName("order")]
    public required OrderDto Order { get; init; }

    [JsonPropertyName("source")]
    public required string Source { get; init; }

    [JsonPropertyName("retryAfterSeconds")]
    public required long RetryAfterSeconds { get; init; }
}
