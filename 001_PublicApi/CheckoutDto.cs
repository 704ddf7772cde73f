/*
 * Checkout JSON reply in which only status is required. Kind and URL come out null when the JSON
 * omits them.
 */
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi;

public sealed record CheckoutDto
{
    [JsonPropertyName("status")] public required string Status { get; init; }
    [JsonPropertyName("checkoutKind")] public string? CheckoutKind { get; init; }
    [JsonPropertyName("checkoutUrl")] public string? CheckoutUrl { get; init; }
}
