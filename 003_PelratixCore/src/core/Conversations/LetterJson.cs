using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations
{
    /// <summary>
    /// Source-generated JSON serializer context for the <see cref="Letter"/> record.
    /// </summary>
    [JsonSerializable(typeof(Letter))]
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        UseStringEnumConverter = true,
        RespectNullableAnnotations = true)]
    internal sealed partial class LetterJson : JsonSerializerContext
    {
    }
}
