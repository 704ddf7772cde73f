using System.Text.Json.Serialization;

namespace Calmenex.Engine;

[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Serialization, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DiagnosticSummary))]
internal partial class DiagnosticSummaryJson : JsonSerializerContext
{
}
