using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Ports;

/// <summary>
/// Which devices we've heard from. They're quiet peers: last sight feeds a per-conversation
/// "last seen" only while on the contact stack. Per device because the stack has a card per one —
/// from any of which a sight lands in the open window (<c>Fan.SeenDevices</c>).
/// </summary>
public interface IDevicesSeen
{
    /// <summary>They were just heard from — last seen now; first time also asks whether the talk is new (the dismiss reset).</summary>
    Task SeeDeviceAsync(DeviceId device, DateTimeOffset at, CancellationToken cancellationToken);

    /// <summary>Each device we've heard from, with when.</summary>
    Task<IReadOnlyDictionary<DeviceId, DateTimeOffset>> DevicesSeenAsync(CancellationToken cancellationToken);
}
