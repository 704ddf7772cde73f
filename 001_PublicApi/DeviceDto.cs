/*
 * Immutable record binding five required string properties of a device JSON object.
 * System.Text.Json deserialization throws if any of them is missing, so no member is ever left
 * unset.
 */
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi;

public sealed record DeviceDto
{
    [JsonPropertyName("publicKeySpki")] public required string PublicKeySpki { get; init; }
    [JsonPropertyName("deviceId")] public required string DeviceId { get; init; }
    [JsonPropertyName("deviceFingerprint")] public required string DeviceFingerprint { get; init; }
    [JsonPropertyName("wrapPublicKeySpki")] public required string WrapPublicKeySpki { get; init; }
    [JsonPropertyName("wrapKeyHash")] public required string WrapKeyHash { get; init; }
}
