namespace Pelratix.Core.Identities;

/// <summary>
/// An address together with one device under it, in the form a routing table uses.
/// </summary>
public readonly record struct DeviceAddress(Address Address, DeviceId Device)
{
    private const char Separator = '.';

    public static DeviceAddress PrimaryOf(Address address) => new(address, DeviceId.Primary);

    /// <summary>
    /// The symbols alone for the primary device; otherwise the symbols, a dot and the device id.
    /// </summary>
    public string Routing => Device.IsPrimary
        ? Address.Symbols
        : $"{Address.Symbols}{Separator}{Device}";

    /// <summary>
    /// Two forms: <c>symbols</c> for the primary device, and <c>symbols.deviceid</c> for any
    /// device.
    /// </summary>
    public static bool TryParse(string routing, out DeviceAddress device)
    {
        device = default;
        if (string.IsNullOrEmpty(routing)) return false;

        // Only the first dot splits. Any later dot lands in the device part and fails as hex.
        var separator = routing.IndexOf(Separator);
        if (separator < 0)
        {
            var parsed = Address.TryParse(routing, out var plain);
            device = new DeviceAddress(plain, DeviceId.Primary);
            return parsed;
        }

        // An explicit ".00000000" parses to the primary device, whose routing form prints without
        // the suffix.
        if (!Address.TryParse(routing[..separator], out var grouped)
            || !DeviceId.TryParse(routing[(separator + 1)..], out var number)) return false;

        device = new DeviceAddress(grouped, number);
        return true;
    }

    public override string ToString() => Routing;
}
