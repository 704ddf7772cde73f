/*
 * JSON body for committing a bind attempt, carrying the poll token, the verification id and a
 * confirm flag.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi {
    public sealed record PublicApipostV1IdentitiesWechatBindAttemptsIdCommitRequestDto {
        [JsonPropertyName("pollToken")]
        public required string PollToken { get; init; }
        [JsonPropertyName("verificationId")]
        public required string VerificationId { get; init; }
        /// <summary>
        /// Because it is required, a body that omits confirm fails to deserialize instead of
        /// defaulting to false.
        /// </summary>
        [JsonPropertyName("confirm")]
        public required bool Confirm { get; init; }
    }
}
