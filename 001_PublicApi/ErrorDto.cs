/*
 * Error JSON record in which code and request id are required. Retry delay and server time are
 * nullable and are null when absent.
 */
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi;

public sealed record ErrorDto
{
    [JsonPropertyName("code")] public required string Code { get; init; }
    [JsonPropertyName("requestId")] public required string RequestId { get; init; }
    [JsonPropertyName("retryAfterSeconds")] public long? RetryAfterSeconds { get; init; }
    [JsonPropertyName("serverTime")] public long? ServerTime { get; init; }
}
