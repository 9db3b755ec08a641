using System.Globalization;
using System.Security.Cryptography;

namespace Pelratix.Core.Identities;

/// <summary>The number of one device under an identity; zero is the primary device.</summary>
public readonly record struct DeviceId(uint Value)
{
    /// <summary>The device the identity was made on.</summary>
    public static DeviceId Primary { get; } = new(0);

    public bool IsPrimary => Value == 0;

    public static DeviceId Draw()
    {
        uint drawn;
        // Zero is reserved for the primary device, so a zero draw is drawn again.
        do drawn = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(sizeof(uint)));
        while (drawn == 0);
        return new DeviceId(drawn);
    }

    /// <summary>Eight hexadecimal characters, either case: nothing else is a device id.</summary>
    public static bool TryParse(string text, out DeviceId device)
    {
        // Parsing runs first, so a null text fails before its length is read. The length test
        // rejects short forms such as "ff", which parse alone.
        var parsed = uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            && text.Length == sizeof(uint) * 2;
        device = parsed ? new DeviceId(value) : default;
        return parsed;
    }

    /// <summary>
    /// Padded to eight digits, so every id parses back through TryParse.
    /// </summary>
    public override string ToString() => Value.ToString("x8", CultureInfo.InvariantCulture);
}

/// <summary>
/// A slice of one <see cref="Identity"/>: its own key pair, on its own machine.
/// </summary>
/// <param name="Id">Zero for the device the identity was made on.</param>
/// <param name="Name">A label for the machine.</param>
public sealed record Device(DeviceId Id, PublicKeys Keys, string Name, DateTimeOffset LinkedAt);
