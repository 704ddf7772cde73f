/*
 * Immutable JSON metadata for a tutorial: its version, format, URL, SHA-256 value and minimum
 * client build. Each is required and mapped to a camelCase JSON name.
 */
namespace Calmenex.PublicApi;

public sealed record TutorialDescriptorDto
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public required long Version { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("format")]
    public required string Format { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public required string Url { get; init; }

    /// <summary>
    /// This is held as a plain string, so its encoding and letter case are whatever the sender
    /// supplies.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("minClientBuild")]
    public required long MinClientBuild { get; init; }
}
