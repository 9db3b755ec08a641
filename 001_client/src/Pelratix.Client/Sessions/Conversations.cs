/*
 * Wraps the open vault's conversation operations for single peers and groups, and builds display
 * names and recent-message lists. Every member reads the current vault through open() at call
 * time; when it returns null, reads give empty results and changes do nothing. Most changes go
 * through ChangeAsync, which runs the vault call and then invokes changed(); ForgetAsync for a
 * group calls changed() itself, and only when the vault reports success. ApplyDefaultLifetimeAsync
 * never calls changed().
 */
using System.Buffers.Binary;
using Pelratix.Client.Preferences;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;

namespace Pelratix.Client.Sessions;

internal sealed partial class Conversations(
    Func<OpenVault?> open,
    Func<Address?> self,
    IWording wording,
    Choices choices,
    TimeProvider clock,
    Action changed)
{
    /// <summary>
    /// Number of the newest messages read before filtering in LatestFromAsync, so a result can hold
    /// fewer than count items. For example, with count 10 and only 4 qualifying messages among the
    /// last 300, it returns 4.
    /// </summary>
    const int LatestWindow = 300;

    public async Task<Func<Address, string>> NamesAsync(IEnumerable<Address> addresses, CancellationToken cancellationToken)
    {
        var names = new Dictionary<Address, string>();
        var vault = open();
        if (vault is not null)
        {
            // Duplicates are dropped so each contact is looked up once.
            foreach (var address in addresses.Distinct())
            {
                var contact = await vault.Archive.ContactAsync(address, cancellationToken);
                if (contact is not null) names[address] = contact.Title;
            }
        }
        var me = self();
        // The returned lookup uses the self address read at this call, not a later one. It returns
        // the You wording for that address, then the contact title, then the address's Short form.
        return address => me is { } by && by == address ? wording.You : names.GetValueOrDefault(address, address.Short);
    }

    /// <summary>
    /// Always yields the peer, then a group notice's actor and subject when they parse as
    /// addresses. Repeats are possible; NamesAsync removes them.
    /// </summary>
    public static IEnumerable<Address> Mentioned(Message message)
    {
        yield return message.Peer;
        if (message.Letter is GroupNotice notice)
        {
            if (Address.TryParse(notice.Actor, out var actor)) yield return actor;
            if (Address.TryParse(notice.Subject, out var subject)) yield return subject;
        }
    }

    public async Task ApplyDefaultLifetimeAsync(Address peer, CancellationToken cancellationToken)
    {
        var vault = open();
        // Does nothing unless a default lifetime is chosen.
        if (vault is not null && choices.DefaultLifetime is { } lifetime)
        {
            await vault.Correspondence.SetLifetimeAsync(peer, lifetime, cancellationToken);
        }
    }

    public async Task ApplyDefaultLifetimeAsync(Guid group, CancellationToken cancellationToken)
    {
        var vault = open();
        if (vault is not null && choices.DefaultLifetime is { } lifetime)
        {
            await vault.Correspondence.Groups.SetLifetimeAsync(group, lifetime, cancellationToken);
        }
    }

    public Task RenameAsync(Address peer, string? name, CancellationToken cancellationToken)
        => ChangeAsync(vault => vault.Correspondence.RenameAsync(peer, name, cancellationToken));

    public Task ForgetAsync(Address peer, CancellationToken cancellationToken)
        => ChangeAsync(vault => vault.Archive.ForgetAsync(peer, cancellationToken));

    public async Task<bool> ForgetAsync(Guid group, CancellationToken cancellationToken)
    {
        var vault = open();
        // changed() fires only when the group was actually forgotten.
        if (vault is null || !await vault.Correspondence.Groups.ForgetAsync(group, cancellationToken)) return false;
        changed();
        return true;
    }

    public Task ClearAsync(Address peer, CancellationToken cancellationToken)
        => ChangeAsync(vault => vault.Archive.ClearAsync(peer, cancellationToken));

    public Task ClearAsync(Guid group, CancellationToken cancellationToken)
        => ChangeAsync(vault => vault.Archive.ClearAsync(group, cancellationToken));

    public Task MuteAsync(Address peer, DateTimeOffset? until, CancellationToken cancellationToken)
        => ChangeAsync(vault => vault.Archive.MuteAsync(peer, until, cancellationToken));

    public Task MuteAsync(Guid group, DateTimeOffset? until, CancellationToken cancellationToken)
        => ChangeAsync(vault => vault.Archive.MuteGroupAsync(group, until, cancellationToken));

    public Task KeepDraftAsync(Address peer, string? text, CancellationToken cancellationToken)
        => ChangeAsync(vault => vault.Archive.KeepDraftAsync(peer, Drafted(text), cancellationToken));

    public Task KeepDraftAsync(Guid group, string? text, CancellationToken cancellationToken)
        => ChangeAsync(vault => vault.Archive.KeepGroupDraftAsync(group, Drafted(text), cancellationToken));

    /// <summary>
    /// Passing true marks the conversation unseen. Passing false marks it seen at the clock's
    /// current UTC time.
    /// </summary>
    public Task MarkUnseenAsync(Address peer, bool isUnseen, CancellationToken cancellationToken)
        => ChangeAsync(vault => isUnseen
            ? vault.Archive.UnseeAsync(peer, cancellationToken)
            : vault.Archive.SeeAsync(peer, clock.GetUtcNow(), cancellationToken));

    public Task MarkUnseenAsync(Guid group, bool isUnseen, CancellationToken cancellationToken)
        => ChangeAsync(vault => isUnseen
            ? vault.Archive.UnseeGroupAsync(group, cancellationToken)
            : vault.Archive.SeeGroupAsync(group, clock.GetUtcNow(), cancellationToken));

    public Task BlockAsync(Address peer, CancellationToken cancellationToken)
        => ChangeAsync(vault => vault.Archive.BlockAsync(peer, clock.GetUtcNow(), cancellationToken));

    public Task UnblockAsync(Address peer, CancellationToken cancellationToken)
        => ChangeAsync(vault => vault.Archive.UnblockAsync(peer, cancellationToken));

    public async Task<IReadOnlyList<Message>> LatestFromAsync(Address peer, Guid? group, int count, CancellationToken cancellationToken)
    {
        var vault = open();
        if (vault is null) return [];
        var messages = group is { } by
            ? await vault.Archive.GroupMessagesAsync(by, LatestWindow, cancellationToken)
            : await vault.Archive.MessagesAsync(peer, LatestWindow, cancellationToken);
        // Keeps only incoming messages from this peer, so in a group only that member's messages
        // count. Group notices and any other letter kinds are excluded.
        var inbound = messages.Where(message => message.Direction is Direction.Incoming
            && message.Peer == peer
            && message.Letter is Note or Attachment or VoiceNote or VideoNote or Sticker);
        // Keeps the last count matches in the order the archive returned them; a count of zero or
        // less gives an empty list.
        return [.. inbound.TakeLast(count)];
    }

    /// <summary>
    /// Empty or whitespace-only text is stored as no draft.
    /// </summary>
    static string? Drafted(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// If the change throws, changed() is not invoked.
    /// </summary>
    async Task ChangeAsync(Func<OpenVault, Task> change)
    {
        var vault = open();
        if (vault is null) return;
        await change(vault);
        changed();
    }
}
