/*
 * JSON body that starts a bind attempt, naming the verification by the id sent as verificationId.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi {
    public sealed record PublicApipostV1IdentitiesWechatBindAttemptsRequestDto {
        [JsonPropertyName("verificationId")]
        public required string VerificationId { get; init; }
    }
}
