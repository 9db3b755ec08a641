using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Ports;

/// <summary>
/// Read and mutate at once (this in-app port serves both the screens and the sending runtime that
/// fans a rewrite/react/clear out upstream). Each mutation reads one talk, applies the rule, and
/// writes that one talk back.
/// </summary>
public interface IMessages
{
    /// <summary>
    /// The first message of every talk, newest first — the dialogues. The newest message in each
    /// talk is its head (preview and time for the grouped list), and the letter's initiatorship
    /// rides it, so it hangs over the grouping like the preview does. A message in no talk
    /// doesn't exist. Body still stays out (recency ordering — its index is rebuilt in one pass),
    /// reactions in.
    /// </summary>
    Task<IReadOnlyList<Dialogue>> DialoguesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Find messages across talks: first-message-wins against the plaintext search index, then
    /// the winners resolved by id — card-shaped (bodies still out), newest first, at most
    /// <paramref name="limit"/>.
    /// </summary>
    Task<IReadOnlyList<Message>> SearchAsync(string query, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// Append a message to the talk <see cref="Message.Keying">its letter names</see> (a new talk
    /// if none) and index its plaintext. A letter id that exists already is not stored twice:
    /// it hangs off the head as a forwarded sibling when unique by content, else folds into
    /// the matching message (max per kind, stupid bytes aside).
    /// </summary>
    Task AppendAsync(Message message, CancellationToken cancellationToken);

    /// <summary>One message by id, in full — body included — or <c>null</c>.</summary>
    Task<Message?> MessageAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>Remove one message from its talk and its search line; an emptied talk is gone.</summary>
    Task RemoveAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>Record a message's delivery, never rewinding: Failed may become Seen, nothing else regresses.</summary>
    Task MarkAsync(Guid id, Delivery delivery, CancellationToken cancellationToken);

    /// <summary>Our outbox: sends that ended Failed, newest first, at most <paramref name="limit"/> — the threads screen's attention-on-failure scan.</summary>
    Task<IReadOnlyList<Message>> FailedAsync(int limit, CancellationToken cancellationToken);

    /// <summary>Every call, newest first, at most <paramref name="limit"/> — message cards, telephony state
    /// included; the log filters by direction (<c>Mine ==</c> dialed). Not another kind of message; one query.</summary>
    Task<IReadOnlyList<Message>> CallsAsync(int limit, CancellationToken cancellationToken);

    /// <summary>One talk, oldest first, with reactions — the chat's floating-card loads (limit counts the most recent). Global entries land once — one talk still isn't all of someone's conversation to someone.</summary>
    Task<IReadOnlyList<Message>> MessagesAsync(Address peer, int limit, CancellationToken cancellationToken);

    /// <summary>Rewrite the body and bump form: a message that hasn't had it before becomes the edit; an earlier form just folds its links on.</summary>
    Task RewriteAsync(Guid id, Letter letter, CancellationToken cancellationToken);

    /// <summary>Match the aggregated reactions onto the message at the host's list index (they carry absolute form numbers).</summary>
    Task ReactAsync(Guid id, IReadOnlyList<(Address From, string Emoji)> reactions, CancellationToken cancellationToken);

    /// <summary>Remove one talk and its search lines (clear).</summary>
    Task ClearAsync(Address peer, CancellationToken cancellationToken);

    /// <summary>Remove a group's messages and its hidden-group entry.</summary>
    Task ClearAsync(Guid group, CancellationToken cancellationToken);

    /// <summary>A voice note was played locally — fires once.</summary>
    Task PlayedAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>See the whole talk — every message in it: its conversation is on the stack while its card
    /// shows. Every message, not just the ones since mine: a talk with no mine to unsee by (quiet peer) has to be
    /// able to see them again later, or its last seen is stuck at when the sight first went up.</summary>
    Task SeeAsync(Address peer, DateTimeOffset now, CancellationToken cancellationToken);

    /// <summary>Unsee the talk — closed, dismissed, scrolled away; the messages since mine read "new" again.</summary>
    Task UnseeAsync(Address peer, CancellationToken cancellationToken);

    /// <summary>
    /// Remove every vanish message that's past its due as of <paramref name="now"/> — its whole wave reaped
    /// at once (every device holds the message and sweeps its own clock, so a wave dies across the house). Returns
    /// the count. The runtime sweeps on every written batch and beats the next expiry as a shared timeout.
    /// </summary>
    Task<int> SweepAsync(DateTimeOffset now, CancellationToken cancellationToken);

    /// <summary>
    /// When the earliest unswept vanish message ages out, or <c>null</c> when none is pending. The timeout
    /// should be engaged from this.
    /// </summary>
    Task<DateTimeOffset?> NextExpiryAsync(CancellationToken cancellationToken);
}
