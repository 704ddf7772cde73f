/*
 * Result of a redemption: its id, the number of days granted and the entitlement it carries.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi {
    public sealed record RedemptionDto {
        [JsonPropertyName("redemptionId")]
        public required string RedemptionId { get; init; }
        [JsonPropertyName("grantedDays")]
        public required long GrantedDays { get; init; }
        /// <summary>
        /// Nested object, written and read through EntitlementDto's own property mapping.
        /// </summary>
        [JsonPropertyName("entitlement")]
        public required EntitlementDto Entitlement { get; init; }
    }
}
