/*
 * JSON body for a license lease request that describes the running client: a nonce, its build
 * number, release, resource manifest and the announcements version it already knows.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi {
    public sealed record PublicApipostV1LicenseLeaseRequestDto {
        [JsonPropertyName("runtimeNonce")]
        public required string RuntimeNonce { get; init; }
        [JsonPropertyName("clientBuild")]
        public required long ClientBuild { get; init; }
        [JsonPropertyName("releaseId")]
        public required string ReleaseId { get; init; }
        [JsonPropertyName("resourceManifestId")]
        public required string ResourceManifestId { get; init; }
        /// <summary>
        /// Sent as a JSON number; a long holds values beyond the 32-bit range.
        /// </summary>
        [JsonPropertyName("knownAnnouncementsVersion")]
        public required long KnownAnnouncementsVersion { get; init; }
    }
}
