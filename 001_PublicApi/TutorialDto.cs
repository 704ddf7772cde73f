/*
 * Immutable JSON pairing of a tutorial descriptor with its body string, and both members are
 * required.
 */
namespace Calmenex.PublicApi;

public sealed record TutorialDto
{
    [System.Text.Json.Serialization.JsonPropertyName("descriptor")]
    public required global::Calmenex.PublicApi.TutorialDescriptorDto Descriptor { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("body")]
    public required string Body { get; init; }
}
