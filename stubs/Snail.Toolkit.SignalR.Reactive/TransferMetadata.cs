// Stand-in for the Snail.Toolkit.SignalR.Reactive transfer library, written from Pelratix's callers alone.
namespace Snail.Toolkit.SignalR.Reactive.Transfers;

/// <summary>
/// What every message of one transfer carries: whom it is for (or, once delivered, whom it is from),
/// the session it answers to, and whether its delivery is acknowledged.
/// </summary>
public sealed record TransferMetadata(
    string TransferId, string SessionId, string Channel, bool IsAck, int Version, string? Attempt = null);

/// <summary>The settings a transfer goes out with.</summary>
public sealed record TransferOptions(string Channel, bool IsAck)
{
    /// <summary>The default channel, acknowledged.</summary>
    public static TransferOptions Default { get; } = new("default", true);
}
