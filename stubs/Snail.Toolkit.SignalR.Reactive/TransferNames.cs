// Stand-in for the Snail.Toolkit.SignalR.Reactive transfer library, written from Pelratix's callers alone.
namespace Snail.Toolkit.SignalR.Reactive;

/// <summary>
/// The hub method names a transfer uses; the relay answers to the same names.
/// </summary>
public static class TransferNames
{
    /// <summary>Client → hub: a transfer begins (metadata).</summary>
    public const string Initiate = "InitiateTransfer";

    /// <summary>Client → hub: one chunk of it (chunk, metadata).</summary>
    public const string Chunk = "SendChunk";

    /// <summary>Client → hub: it is whole (metadata); returning means accepted for delivery.</summary>
    public const string Complete = "CompleteTransfer";

    /// <summary>Client → hub: the receiver has it whole (metadata naming the sender).</summary>
    public const string Acknowledge = "AcknowledgeTransfer";

    /// <summary>Hub → client: one chunk of a transfer for this user (chunk, metadata naming the sender).</summary>
    public const string Received = "TransferChunk";

    /// <summary>Hub → client: the transfer is whole (metadata naming the sender).</summary>
    public const string Ended = "TransferEnded";

    /// <summary>Hub → client: a transfer this user sent was received (session id).</summary>
    public const string Acknowledged = "TransferAcknowledged";
}
