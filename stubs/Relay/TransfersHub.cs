// Stand-in for the Pelratix relay server: the /transfers hub, speaking the transfer library's method names.
using Microsoft.AspNetCore.SignalR;
using Pelratix.Core.Identities;
using Pelratix.Protocol;
using Snail.Toolkit.SignalR.Reactive;
using Snail.Toolkit.SignalR.Reactive.Transfers;

namespace Pelratix.Relay;

/// <summary>
/// Takes a transfer in chunks from its sender and hands it, once complete, to its recipient's routing with
/// the sender's routing in place of the recipient's; passes receipts and hints on. The user id is the
/// routing the bearer token was issued to.
/// </summary>
public sealed class TransfersHub(Mailroom mail) : Hub
{
    private string Me => Context.UserIdentifier!;

    public override Task OnConnectedAsync()
    {
        mail.Connected(Me, Context.ConnectionId);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        mail.Disconnected(Me, Context.ConnectionId);
        return Task.CompletedTask;
    }

    [HubMethodName(TransferNames.Initiate)]
    public void Initiate(TransferMetadata metadata)
    {
        if (!DeviceAddress.TryParse(metadata.TransferId, out _))
            throw new HubException("The recipient is not a routing.");
        mail.Begin(Context.ConnectionId, metadata);
    }

    [HubMethodName(TransferNames.Chunk)]
    public void Chunk(byte[] chunk, TransferMetadata metadata) => mail.Append(Context.ConnectionId, metadata, chunk);

    [HubMethodName(TransferNames.Complete)]
    public Task CompleteAsync(TransferMetadata metadata)
    {
        var payload = mail.End(Context.ConnectionId, metadata) ?? throw new HubException("No such transfer.");
        return mail.DeliverAsync(metadata.TransferId, new Parcel(metadata with { TransferId = Me }, payload, null));
    }

    [HubMethodName(TransferNames.Acknowledge)]
    public Task AcknowledgeAsync(TransferMetadata metadata) =>
        mail.DeliverAsync(metadata.TransferId, new Parcel(null, null, metadata.SessionId));

    [HubMethodName(RelayContract.Hint)]
    public Task HintAsync(string recipientRouting, byte[] sealedHint) =>
        Clients.User(recipientRouting).SendAsync(RelayContract.Hinted, Me, sealedHint);
}
