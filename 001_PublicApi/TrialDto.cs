/*
 * Immutable JSON shape for trial eligibility, carrying a flag, a day count and a reason, all
 * required.
 */
namespace Calmenex.PublicApi;

public sealed record TrialDto
{
    [System.Text.Json.Serialization.JsonPropertyName("eligible")]
    public required bool Eligible { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("days")]
    public required long Days { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("reason")]
    public required string Reason { get; init; }
}
