namespace Pelratix.Core.Conversations;

// --- AOT-compatible JSON (no reflection, no runtime IL emit) ------------
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true,
    RespectNullableAnnotations = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(Letter))]
internal sealed partial class LetterJson : System.Text.Json.Serialization.JsonSerializerContext;
