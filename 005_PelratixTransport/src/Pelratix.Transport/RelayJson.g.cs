namespace Pelratix.Transport;

/// <summary>
/// Serializer context for the relay's JSON envelopes. The protocol records
/// stay ignorant of serialization; this context holds the naming rules instead.
///
/// It uses the web defaults: property names are <i>camel</i> case, the
/// JavaScript convention of the relay's clients, and reading is
/// case-insensitive.
/// </summary>
[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(global::System.Text.Json.JsonSerializerDefaults.Web)]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.Admission))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.ChallengeIssued))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.DeviceRegistration))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.DevicesPublished))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.IceServers))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.KeyBundle))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.LinkMessage))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.PrekeyBundle))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.ProofSubmitted))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.RelayStatus))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.ReportSubmitted))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.RingAnswer))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.RingCheck))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.RingHint))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.RingQuery))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.RingStanding))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.RingState))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelratix.Protocol.WebPushKey))]
internal sealed partial class RelayJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
