namespace Pelratix.Core.Conversations;

using System.Diagnostics.CodeAnalysis;
using Pelratix.Core.Identities;

/// <summary>A group chat: its name, members and admins.</summary>
public sealed record Group
{
    public const int MaxMembers = 32;

    public required Guid Id { get; init; }

    public required string Name { get; init; }

    public required IReadOnlyList<Address> Members { get; init; }

    public required IReadOnlyList<Address> Admins { get; init; }

    public required ulong Version { get; init; }

    public TimeSpan? Lifetime { get; init; }

    /// <summary>Until when the group is muted.</summary>
    public DateTimeOffset? MutedUntil { get; init; }

    public bool IsMutedAt(DateTimeOffset now) => this.MutedUntil > now;

    public string? Draft { get; init; }

    internal bool Outranks(Group other) => string.CompareOrdinal(this.Content, other.Content) > 0;

    private string Content =>
        $"{this.Name}\n{string.Join(',', this.Members.Select(member => member.Symbols))}\n{string.Join(',', this.Admins.Select(admin => admin.Symbols))}\n{this.Lifetime?.Ticks}";

    public bool Has(Address address) => this.Members.Contains(address);

    public bool IsAdmin(Address address) => this.Admins.Contains(address);

    /// <summary>Everyone but us — who a message from us goes to.</summary>
    public IReadOnlyList<Address> Others(Address self) => [.. this.Members.Where(member => member != self)];

    /// <summary>
    /// Who takes over when <paramref name="leaving"/> is gone: <see langword="null"/> while another
    /// admin remains, else the longest-standing of the rest. <see langword="null"/> too in a one-member group.
    /// </summary>
    public Address? Successor(Address leaving)
    {
        return this.Admins.Any(admin => admin != leaving)
            ? null
            : this.Members.Where(member => member != leaving).Cast<Address?>().FirstOrDefault();
    }

    public GroupState State(DateTimeOffset now) => new(this.Name, [.. this.Members.Select(member => member.Symbols)], [.. this.Admins.Select(admin => admin.Symbols)], this.Version, this.Lifetime)
    {
        Group = this.Id,
        WrittenAt = now,
    };

    /// <summary>The group a snapshot describes, if the snapshot is usable by us.</summary>
    public static Group? From(Guid id, GroupState state)
    {
        var members = new List<Address>();

        foreach (var member in state.Members)
        {
            if (!Address.TryParse(member, out var parsed))
            {
                return null;
            }

            members.Add(parsed);
        }

        var admins = (IReadOnlyList<Address>)[.. members.Where(member => state.Admins.Contains(member.Symbols))];

        if (admins.Count == 0 || members.Count > MaxMembers || string.IsNullOrWhiteSpace(state.Name))
        {
            return null;
        }

        return new Group
        {
            Id = id,
            Name = state.Name.Trim(),
            Members = [.. members.Distinct()],
            Admins = admins,
            Version = state.Version,
            Lifetime = state.Lifetime,
        };
    }
}
