/*
 * Immutable record for a JSON bootstrap payload. All nine properties are required, so
 * System.Text.Json deserialization throws when any is absent, including the nested tutorial
 * descriptor.
 */
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi;

public sealed record BootstrapDto
{
    [JsonPropertyName("serverTime")] public required long ServerTime { get; init; }
    [JsonPropertyName("wechatAvailable")] public required bool WechatAvailable { get; init; }
    [JsonPropertyName("protocol")] public required string Protocol { get; init; }
    [JsonPropertyName("minClientBuild")] public required long MinClientBuild { get; init; }
    [JsonPropertyName("plansVersion")] public required long PlansVersion { get; init; }
    [JsonPropertyName("announcementsVersion")] public required long AnnouncementsVersion { get; init; }
    [JsonPropertyName("resourceCatalogVersion")] public required long ResourceCatalogVersion { get; init; }
    [JsonPropertyName("tutorialVersion")] public required long TutorialVersion { get; init; }
    /// <summary>
    /// This is the only nested object here, and it is bound through the property mapping of
    /// TutorialDescriptorDto.
    /// </summary>
    [JsonPropertyName("tutorialDescriptor")] public required TutorialDescriptorDto TutorialDescriptor { get; init; }
}
