/*
 * JSON body for creating an order for a plan at a given revision through a named channel.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi {
    public sealed record PublicApipostV1OrdersRequestDto {
        [JsonPropertyName("planId")]
        public required string PlanId { get; init; }
        [JsonPropertyName("revision")]
        public required long Revision { get; init; }
        [JsonPropertyName("channel")]
        public required string Channel { get; init; }
        /// <summary>
        /// Required like every member here, so deserializing a body without it throws instead of
        /// leaving it null.
        /// </summary>
        [JsonPropertyName("idempotencyKey")]
        public required string IdempotencyKey { get; init; }
    }
}
