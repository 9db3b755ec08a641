using System.Text.Json;
using System.Text.Json.Serialization;
using Pelratix.Protocol;

namespace Pelratix.Transport;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(Admission))]
[JsonSerializable(typeof(ChallengeIssued))]
[JsonSerializable(typeof(DeviceRegistration))]
[JsonSerializable(typeof(DevicesPublished))]
[JsonSerializable(typeof(IceServers))]
[JsonSerializable(typeof(KeyBundle))]
[JsonSerializable(typeof(LinkMessage))]
[JsonSerializable(typeof(PrekeyBundle))]
[JsonSerializable(typeof(ProofSubmitted))]
[JsonSerializable(typeof(RelayStatus))]
[JsonSerializable(typeof(ReportSubmitted))]
[JsonSerializable(typeof(RingAnswer))]
[JsonSerializable(typeof(RingCheck))]
[JsonSerializable(typeof(RingHint))]
[JsonSerializable(typeof(RingQuery))]
[JsonSerializable(typeof(RingStanding))]
[JsonSerializable(typeof(RingState))]
[JsonSerializable(typeof(WebPushKey))]
internal sealed partial class RelayJson : JsonSerializerContext;
