using System.Diagnostics.CodeAnalysis;
using Pelratix.Core.Primitives;
using Pelratix.Core.Ratchets;
using Pelratix.Protocol;

namespace Pelratix.Transport;

/// <summary>
/// A signed prekey as the relay carries it: its id, with the point and the signature in base64.
/// <para>
/// Only the shape is read here; whether the signature is the owner's is for whoever opens against it.
/// </para>
/// </summary>
internal static class PublishedPrekeys
{
    /// <summary>
    /// Reads a published prekey; false when there is none, or its point or signature is not base64.
    /// </summary>
    public static bool TryRead(PrekeyBundle? wire, [NotNullWhen(true)] out SignedPrekey? prekey)
    {
        prekey = wire is not null
            && Encoded.FromBase64(wire.Key) is { } point
            && Encoded.FromBase64(wire.Signature) is { } signature
                ? new SignedPrekey(wire.Id, point, signature)
                : null;
        return prekey is not null;
    }

    /// <summary>The wire form of a signed prekey.</summary>
    public static PrekeyBundle Of(SignedPrekey prekey) =>
        new(prekey.Id, Convert.ToBase64String(prekey.Point), Convert.ToBase64String(prekey.Signature));
}
