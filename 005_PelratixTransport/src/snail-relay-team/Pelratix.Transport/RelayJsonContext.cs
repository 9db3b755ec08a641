using System.Text.Json;
using System.Text.Json.Serialization;
using Pelratix.Protocol;

namespace Pelratix.Transport;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(LinkMessage))]
[JsonSerializable(typeof(KeyBundle))]
[JsonSerializable(typeof(PrekeyBundle))]
[JsonSerializable(typeof(RelayStatus))]
[JsonSerializable(typeof(ChallengeIssued))]
[JsonSerializable(typeof(ProofSubmitted))]
[JsonSerializable(typeof(ReportSubmitted))]
[JsonSerializable(typeof(Admission))]
[JsonSerializable(typeof(WebPushKey))]
[JsonSerializable(typeof(DeviceRegistration))]
[JsonSerializable(typeof(DevicesPublished))]
[JsonSerializable(typeof(IceServers))]
[JsonSerializable(typeof(RingState))]
[JsonSerializable(typeof(RingHint))]
[JsonSerializable(typeof(RingQuery))]
[JsonSerializable(typeof(RingCheck))]
[JsonSerializable(typeof(RingAnswer))]
[JsonSerializable(typeof(RingStanding))]
internal sealed partial class RelayJson : JsonSerializerContext {
}
