using System.Buffers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.Options;
using Snail.Toolkit.SignalR.Reactive.Transfers;

namespace Pelratix.Transport;

/// <summary>
/// Whether this device can speak the relay's hub protocol: a transfer invocation is written with the
/// MessagePack protocol and the options the connection uses, read back, and compared.
/// </summary>
public static class HubProtocolCheck
{
    /// <summary>
    /// Runs the round trip; <see langword="null"/> when the invocation came back whole, otherwise what went wrong.
    /// </summary>
    public static string? Try()
    {
        try
        {
            var protocol = new MessagePackHubProtocol(Options.Create(
                new MessagePackHubProtocolOptions { SerializerOptions = TransferMetadataFormatter.HubOptions }));
            var sent = new TransferMetadata("recipient", "session", TransferOptions.Default.Channel, true, 2, "1");
            var written = new ArrayBufferWriter<byte>();
            protocol.WriteMessage(new InvocationMessage("CompleteTransfer", [sent]), written);

            var input = new ReadOnlySequence<byte>(written.WrittenMemory);
            if (!protocol.TryParseMessage(ref input, new Binder(), out var message))
                return "the invocation could not be read back";

            return message is InvocationMessage { Target: "CompleteTransfer", Arguments: [TransferMetadata received] }
                   && received == sent
                ? null
                : "the invocation came back changed";
        }
        catch (Exception failure)
        {
            return failure.Message;
        }
    }

    /// <summary>Says the one invocation the check sends takes transfer metadata.</summary>
    private sealed class Binder : IInvocationBinder
    {
        public Type GetReturnType(string invocationId) => typeof(object);

        public IReadOnlyList<Type> GetParameterTypes(string methodName) => [typeof(TransferMetadata)];

        public Type GetStreamItemType(string streamId) => typeof(object);
    }
}
