using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelratix.Core.Conversations;

namespace Pelratix.Core.Ports;

/// <summary>
/// A conversation's memory beyond messages and drafts: when it's read to (it's read when the
/// talk is) and whether it's muted (until when). Keyed by id because a conversation can have no
/// messages yet still be muted.
/// </summary>
public interface IGroups
{
    /// <summary>A conversation's remembered memory, or <c>null</c> when we've no record.</summary>
    Task<Group?> GroupAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>Overwrite what's remembered about a conversation — readen and mute.</summary>
    Task SaveGroupAsync(Group group, CancellationToken cancellationToken);

    /// <summary>Mute a conversation (<c>until</c> null = indefinitely, a time = until then).</summary>
    Task MuteGroupAsync(Guid group, DateTimeOffset? until, CancellationToken cancellationToken);

    /// <summary>Keep a conversation's unsent draft (null or blank clears it).</summary>
    Task KeepGroupDraftAsync(Guid group, string draft, CancellationToken cancellationToken);

    /// <summary>A conversation's messages, oldest first, at most <paramref name="limit"/> (calls included, replies unresolved).</summary>
    Task<IReadOnlyList<Message>> GroupMessagesAsync(Guid group, int limit, CancellationToken cancellationToken);

    /// <summary>A conversation was seen — opened and live, at <paramref name="now"/>. Also on an already-read
    /// one: each open heartbeats it live in sight, the port keeping the first as <c>SeenAt</c> — so a presence
    /// window needs no read to start, and an open one stays live past its quiet. Seen is sticky, like mute.</summary>
    Task SeeGroupAsync(Guid group, DateTimeOffset now, CancellationToken cancellationToken);

    /// <summary>The conversation isn't seen anymore — closed, dismissed, scrolled away; the next letter reads
    /// "new chat" again. Unlike read (which the talk deliberately stays) this is the window's absence.</summary>
    Task UnseeGroupAsync(Guid group, CancellationToken cancellationToken);

    /// <summary>Remove what's remembered about a conversation entirely (destroy).</summary>
    Task ForgetGroupAsync(Guid group, CancellationToken cancellationToken);
}
