/*
 * Holds a lease of credential, content versions and entitlement as read from JSON, plus beta
 * cutoff values set only in code.
 */
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi;

/// <summary>Authenticated short-lived reference lease. The credential is redacted from its string form.</summary>
public sealed class FeatureLeaseDto
{
    [JsonPropertyName("credential")] public required string Credential { get; init; }
    [JsonPropertyName("announcementsVersion")] public required long AnnouncementsVersion { get; init; }
    [JsonPropertyName("tutorialVersion")] public required long TutorialVersion { get; init; }
    [JsonPropertyName("entitlement")] public required EntitlementDto Entitlement { get; init; }
    /// <summary>
    /// Ignored by JSON, so these two values are set only through init in code and are never
    /// serialized.
    /// </summary>
    [JsonIgnore] public long? BetaCutoffUnix { get; init; }
    [JsonIgnore] public bool HasBetaCutoff { get; init; }
    /// <summary>
    /// Returns a fixed text, so logging the lease never shows the credential.
    /// </summary>
    public override string ToString() => "FeatureLease [redacted]";
}

/// <summary>
/// Device identity given as an id, an SPKI public key string and a fingerprint.
/// </summary>
public sealed record FeatureDevice(string DeviceId, string PublicKeySpki, string DeviceFingerprint);
