// Stand-in for the Pelratix relay server: transfers being received, and parcels kept for routings offline.
using Microsoft.AspNetCore.SignalR;
using Snail.Toolkit.SignalR.Reactive;
using Snail.Toolkit.SignalR.Reactive.Transfers;

namespace Pelratix.Relay;

/// <summary>A whole transfer (metadata naming its sender, payload) or a receipt (session id).</summary>
public sealed record Parcel(TransferMetadata? Transfer, byte[]? Payload, string? Receipt);

/// <summary>
/// Who is connected under which routing, the transfers still coming in, and what waits for a routing
/// with no connection until it connects.
/// </summary>
public sealed class Mailroom(IHubContext<TransfersHub> hub)
{
    private const int ChunkSize = 65_536;

    /// <summary>
    /// How long after a routing connects what waited for it is handed over: RelayConnection's owner
    /// subscribes to its arrivals only once ConnectAsync has returned, so a parcel sent during the
    /// connect itself would find no one listening.
    /// </summary>
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(1);

    private readonly object _gate = new();
    private readonly Dictionary<string, HashSet<string>> _connections = [];
    private readonly Dictionary<string, List<Parcel>> _waiting = [];
    private readonly Dictionary<(string Connection, string Recipient, string Session), MemoryStream> _incoming = [];

    public void Connected(string routing, string connection)
    {
        lock (_gate)
            (_connections.TryGetValue(routing, out var set) ? set : _connections[routing] = []).Add(connection);
        _ = HandOverAsync(routing);
    }

    /// <summary>Delivers, after <see cref="Grace"/>, what waited for a routing; kept again if it has gone.</summary>
    private async Task HandOverAsync(string routing)
    {
        await Task.Delay(Grace);
        List<Parcel>? waiting;
        lock (_gate)
            _waiting.Remove(routing, out waiting);
        foreach (var parcel in waiting ?? [])
            await DeliverAsync(routing, parcel);
    }

    public void Disconnected(string routing, string connection)
    {
        lock (_gate)
        {
            if (_connections.TryGetValue(routing, out var set) && set.Remove(connection) && set.Count == 0)
                _connections.Remove(routing);
            foreach (var key in _incoming.Keys.Where(key => key.Connection == connection).ToList())
                _incoming.Remove(key);
        }
    }

    public void Begin(string connection, TransferMetadata metadata)
    {
        lock (_gate)
            _incoming[(connection, metadata.TransferId, metadata.SessionId)] = new MemoryStream();
    }

    public void Append(string connection, TransferMetadata metadata, byte[] chunk)
    {
        lock (_gate)
            if (_incoming.TryGetValue((connection, metadata.TransferId, metadata.SessionId), out var buffer))
                buffer.Write(chunk);
    }

    /// <summary>The whole payload of a transfer this connection began, or null when it began none.</summary>
    public byte[]? End(string connection, TransferMetadata metadata)
    {
        lock (_gate)
            return _incoming.Remove((connection, metadata.TransferId, metadata.SessionId), out var buffer) ? buffer.ToArray() : null;
    }

    /// <summary>Hands a parcel to every connection of a routing, or keeps it until the routing connects.</summary>
    public Task DeliverAsync(string routing, Parcel parcel)
    {
        lock (_gate)
        {
            if (!_connections.ContainsKey(routing))
            {
                (_waiting.TryGetValue(routing, out var list) ? list : _waiting[routing] = []).Add(parcel);
                return Task.CompletedTask;
            }
        }
        return SendAsync(hub.Clients.User(routing), parcel);
    }

    private static async Task SendAsync(IClientProxy client, Parcel parcel)
    {
        if (parcel.Receipt is { } session)
        {
            await client.SendAsync(TransferNames.Acknowledged, session);
            return;
        }
        for (var offset = 0; offset < parcel.Payload!.Length; offset += ChunkSize)
            await client.SendAsync(TransferNames.Received, parcel.Payload.AsSpan(offset, Math.Min(ChunkSize, parcel.Payload.Length - offset)).ToArray(), parcel.Transfer);
        await client.SendAsync(TransferNames.Ended, parcel.Transfer);
    }
}
