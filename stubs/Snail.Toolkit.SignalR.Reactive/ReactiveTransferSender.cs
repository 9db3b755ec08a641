// Stand-in for the Snail.Toolkit.SignalR.Reactive transfer library, written from Pelratix's callers alone.
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Snail.Toolkit.SignalR.Reactive.Transfers;

namespace Snail.Toolkit.SignalR.Reactive;

/// <summary>
/// Sends payloads over a hub in chunks and reports the receipts the hub passes back.
/// </summary>
public sealed class ReactiveTransferSender : IAsyncDisposable
{
    private readonly HubConnection _hub;
    private readonly ILogger<ReactiveTransferSender> _log;
    private readonly IDisposable _receipts;

    public ReactiveTransferSender(HubConnection hub, ILogger<ReactiveTransferSender> log)
    {
        _hub = hub;
        _log = log;
        _receipts = hub.On<string>(TransferNames.Acknowledged, OnAcknowledgedAsync);
    }

    /// <summary>Raised with the session id of a transfer the recipient has received whole.</summary>
    public event Func<string, Task>? OnAcknowledgeReceipted;

    /// <summary>
    /// Sends <paramref name="bytes"/> to <paramref name="targetId"/> in chunks of at most
    /// <paramref name="chunkSize"/>; completes once the hub accepted the whole transfer.
    /// </summary>
    public async Task SendAsync(string targetId, byte[] bytes, int chunkSize, string sessionId)
    {
        var options = TransferOptions.Default;
        var metadata = new TransferMetadata(targetId, sessionId, options.Channel, options.IsAck, 2);

        await _hub.InvokeAsync(TransferNames.Initiate, metadata);
        for (var offset = 0; offset < bytes.Length; offset += chunkSize)
            await _hub.SendAsync(TransferNames.Chunk, bytes.AsSpan(offset, Math.Min(chunkSize, bytes.Length - offset)).ToArray(), metadata);
        await _hub.InvokeAsync(TransferNames.Complete, metadata);
        _log.LogDebug("Sent {Length} bytes under session {Session}", bytes.Length, sessionId);
    }

    private async Task OnAcknowledgedAsync(string sessionId)
    {
        if (OnAcknowledgeReceipted is { } handlers)
            foreach (var handler in handlers.GetInvocationList().Cast<Func<string, Task>>())
                await handler(sessionId);
    }

    public ValueTask DisposeAsync()
    {
        _receipts.Dispose();
        return ValueTask.CompletedTask;
    }
}
