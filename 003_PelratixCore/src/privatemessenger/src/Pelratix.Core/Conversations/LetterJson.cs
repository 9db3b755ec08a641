using System.Text.Json;
using System.Text.Json.Serialization;
using Pelratix.Core.Conversations;

namespace Pelratix.Core.Conversations
{
    [JsonSourceGenerationOptions(UseStringEnumConverter = true,
                                 RespectNullableAnnotations = true,
                                 PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(global::Pelratix.Core.Conversations.Letter))]
    internal sealed partial class LetterJson : JsonSerializerContext
    {
    }
}
