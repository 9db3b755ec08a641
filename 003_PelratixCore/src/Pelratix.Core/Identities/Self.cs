namespace Pelratix.Core.Identities;

/// <summary>A device acting as a person.</summary>
public sealed class Self
{
    private Self(Identity keys, Address address, PublicKeys identity, DeviceId device)
    {
        Keys = keys;
        Address = address;
        Identity = identity;
        Device = device;
    }

    public Identity Keys { get; }
    public Address Address { get; }

    /// <summary>The keys this device was linked under, not those of the device itself.</summary>
    public PublicKeys Identity { get; }
    public DeviceId Device { get; }
    public DeviceAddress Here => new(Address, Device);
    public bool IsPrimary => Device.IsPrimary;

    /// <summary>Signs the challenge and stamps the device on the proof.</summary>
    public async Task<Proof> ProveAsync(Challenge challenge)
    {
        return new Proof(Address, Keys.PublicKeys, challenge.Nonce, await Keys.SignAsync(challenge.Statement()))
        {
            Device = Device,
        };
    }

    public static Self Primary(Identity identity) =>
        new(identity, identity.Address, identity.PublicKeys, DeviceId.Primary);

    public static Self Linked(Identity keys, Address address, PublicKeys identity, DeviceId device) =>
        new(keys, address, identity, device);
}
