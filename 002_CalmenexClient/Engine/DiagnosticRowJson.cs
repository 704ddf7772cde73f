namespace Calmenex.Engine
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Serialization)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calmenex.Engine.DiagnosticRow))]
    internal partial class DiagnosticRowJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
