namespace Pelratix.Core.Linking;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(global::Pelratix.Core.Linking.Provisioning))]
internal sealed partial class ProvisioningJson : JsonSerializerContext
{
}
