using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Primitives;

namespace Pelratix.Core.Linking;

/// <summary>
/// The package of a contact, as it is sent and received over the wire.
/// </summary>
public sealed record ProvisionedContact(
    string Address,
    string Signing,
    string Agreement,
    string Name,
    DateTimeOffset? VerifiedAt,
    TimeSpan? Lifetime,
    bool IsListed,
    string? Devices)
{
    internal static ProvisionedContact Of(Contact contact)
    {
        string Address = contact.Address.Symbols;
        string Signing = Convert.ToBase64String(contact.Keys.Signing);
        string Agreement = Convert.ToBase64String(contact.Keys.Agreement);

        return new ProvisionedContact(
        Address,
        Signing,
        Agreement,
        contact.Name,
        contact.VerifiedAt,
        contact.Lifetime,
        contact.IsListed,
        contact.Devices is null ? null : Convert.ToBase64String(contact.Devices.Encode()));
    }

    /// <summary>
    /// Reconstructs the contact from the package,
    /// or <c>null</c> when the package does not live up to its address.
    /// </summary>
    public async Task<Contact?> ToContactAsync()
    {
        if (!Identities.Address.TryParse(Address, out Address address))
        {
            return null;
        }

        byte[]? signing = Encoded.FromBase64(Signing);
        if (signing is null)
        {
            return null;
        }

        byte[]? agreement = Encoded.FromBase64(Agreement);
        if (agreement is null)
        {
            return null;
        }

        if (!PublicKeys.TryRead(signing, agreement, out PublicKeys keys) || !keys.Matches(address))
        {
            return null;
        }

        DeviceList? devices = DeviceList.FromBase64(Devices);
        Contact contact = new(address, keys)
        {
            Name = Name,
            VerifiedAt = VerifiedAt,
            Lifetime = Lifetime,
            IsListed = IsListed,
            Devices = devices is not null && await devices.IsSignedByAsync(keys) ? devices : null
        };

        return contact;
    }
}

/// <summary>
/// The package of a group, as it is sent and received over the wire.
/// </summary>
public sealed record ProvisionedGroup(
    Guid Id,
    string Name,
    IReadOnlyList<string> Members,
    IReadOnlyList<string> Admins,
    ulong Version,
    TimeSpan? Lifetime)
{
    internal static ProvisionedGroup Of(Group group)
    {
        Guid Id = group.Id;
        string Name = group.Name;
        IReadOnlyList<string> Members = [.. group.Members.Select(member => member.Symbols)];
        IReadOnlyList<string> Admins = [.. group.Admins.Select(admin => admin.Symbols)];

        return new ProvisionedGroup(Id, Name, Members, Admins, group.Version, group.Lifetime);
    }

    /// <summary>
    /// Turns the package into the group, trusting the carried state as given.
    /// </summary>
    public Group ToGroup()
    {
        GroupState state = new(Name, Members, Admins, Version, Lifetime)
        {
            WrittenAt = DateTimeOffset.UnixEpoch
        };
        return Group.From(Id, state);
    }
}
