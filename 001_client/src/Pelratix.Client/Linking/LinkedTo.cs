namespace Pelratix.Client.Linking;

using System.Runtime.CompilerServices;
using Pelratix.Core.Identities;
using Pelratix.Core.Primitives;

/// <summary>
/// Who a linked sibling acts as: the primary's address, public keys and the device id
/// this installation was given.
/// </summary>
internal sealed record LinkedTo(Address Address, PublicKeys Identity, DeviceId Device)
{
    private const char Separator = '|';

    public string Encode()
    {
        return string.Join(Separator, new[] { this.Address.Symbols, Convert.ToBase64String(this.Identity.Signing), Convert.ToBase64String(this.Identity.Agreement), this.Device.ToString() });
    }

    /// <summary>
    /// Reads <see cref="Encode"/>'s own output; null for anything else.
    /// </summary>
    public static LinkedTo? Decode(string? text)
    {
        string[]? parts = text?.Split(Separator);
        if (parts is not [{ } address, { } signing, { } agreement, { } device] || !Address.TryParse(address, out Address parsed))
        {
            return null;
        }

        byte[]? signingBytes = Encoded.FromBase64(signing), agreementBytes = Encoded.FromBase64(agreement);
        if (signingBytes is null || agreementBytes is null || !PublicKeys.TryRead(signingBytes, agreementBytes, out PublicKeys keys) || !keys.Matches(parsed) || !DeviceId.TryParse(device, out DeviceId id))
        {
            return null;
        }

        return new LinkedTo(parsed, keys, id);
    }
}
