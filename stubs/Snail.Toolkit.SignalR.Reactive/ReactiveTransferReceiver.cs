// Stand-in for the Snail.Toolkit.SignalR.Reactive transfer library, written from Pelratix's callers alone.
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Snail.Toolkit.SignalR.Reactive.Transfers;

namespace Snail.Toolkit.SignalR.Reactive;

/// <summary>
/// Reassembles the transfers a hub hands this user chunk by chunk, raises each one whole, and
/// acknowledges it when its sender asked for that.
/// </summary>
public sealed class ReactiveTransferReceiver : IAsyncDisposable
{
    private readonly HubConnection _hub;
    private readonly ILogger<ReactiveTransferReceiver> _log;
    private readonly IDisposable[] _handlers;
    private readonly Dictionary<(string Sender, string Session), MemoryStream> _partial = [];

    public ReactiveTransferReceiver(HubConnection hub, ILogger<ReactiveTransferReceiver> log)
    {
        _hub = hub;
        _log = log;
        _handlers =
        [
            hub.On<byte[], TransferMetadata>(TransferNames.Received, OnChunk),
            hub.On<TransferMetadata>(TransferNames.Ended, OnEndedAsync),
        ];
    }

    /// <summary>Raised with the sender's id and the payload once a transfer is whole.</summary>
    public event Func<string, byte[], Task>? TransferCompleted;

    private void OnChunk(byte[] chunk, TransferMetadata metadata)
    {
        lock (_partial)
        {
            if (!_partial.TryGetValue((metadata.TransferId, metadata.SessionId), out var buffer))
                _partial[(metadata.TransferId, metadata.SessionId)] = buffer = new MemoryStream();
            buffer.Write(chunk);
        }
    }

    private async Task OnEndedAsync(TransferMetadata metadata)
    {
        MemoryStream? buffer;
        lock (_partial)
            _partial.Remove((metadata.TransferId, metadata.SessionId), out buffer);
        var payload = buffer?.ToArray() ?? [];
        _log.LogDebug("Received {Length} bytes under session {Session}", payload.Length, metadata.SessionId);

        if (TransferCompleted is { } handlers)
            foreach (var handler in handlers.GetInvocationList().Cast<Func<string, byte[], Task>>())
                await handler(metadata.TransferId, payload);

        if (metadata.IsAck)
            await _hub.SendAsync(TransferNames.Acknowledge, metadata);
    }

    public ValueTask DisposeAsync()
    {
        foreach (var handler in _handlers)
            handler.Dispose();
        return ValueTask.CompletedTask;
    }
}
