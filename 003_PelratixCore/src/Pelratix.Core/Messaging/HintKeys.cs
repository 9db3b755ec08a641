using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Pelratix.Core.Envelopes;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Messaging;

/// <summary>
/// The tag key agreed with each correspondent's Device, kept for the life of this session.
///
/// <para>
/// A tag is tested against every arriving envelope, so the agreement it comes from cannot be
/// repeated there. Agreeing it once, under an identity stretch, while receiving that correspondent's
/// handshake is correct and costs little.
/// </para>
/// </summary>
internal sealed class HintKeys : IDisposable
{
    private readonly Identity _own;
    private readonly Lock _gate = new();
    private readonly Dictionary<DeviceAddress, Agreed> _agreed = new();
    private bool _isForgotten;

    public HintKeys(Identity own)
    {
        _own = own;
    }

    public async Task<byte[]> OfAsync(DeviceAddress device, PublicKeys keys)
    {
        var key = Kept(device, keys);
        if (key is not null) return key;

        var (proposed, _) = (device, keys);

        var (_, computed) = (proposed, await Hint.KeyAsync(_own, keys));
        return Keep(proposed, keys, computed);
    }

    public void Dispose()
    {
        using var __ = _gate.EnterScope();
        _isForgotten = true;
        foreach (var remembered in _agreed.Values) CryptographicOperations.ZeroMemory(remembered.Key);
        _agreed.Clear();
    }

    private byte[]? Kept(DeviceAddress device, PublicKeys keys)
    {
        using var __ = _gate.EnterScope();
        return _agreed.TryGetValue(device, out var remembered) && remembered.Keys.Equals(keys)
            ? remembered.Key.ToArray()
            : null;
    }

    private byte[] Keep(DeviceAddress device, PublicKeys keys, byte[] key)
    {
        using var __ = _gate.EnterScope();
        if (_isForgotten) return key;
        if (_agreed.TryGetValue(device, out var remembered))
        {
            if (remembered.Keys.Equals(keys)) return key;
            CryptographicOperations.ZeroMemory(remembered.Key);
        }
        _agreed[device] = new Agreed(keys, key.ToArray());
        return key;
    }

    private sealed record Agreed(PublicKeys Keys, byte[] Key);
}
