using System.Numerics;
using Pelratix.Core.Primitives;
using P256 = Pelratix.Core.Primitives.P256;

namespace Pelratix.Core.Ratchets;

/// <summary>
/// Whether a public key is a point on the curve a secure element can use, since the receiving side
/// could not check it inside the enclave. Shared by every ratchet that agrees with a peer's key.
/// </summary>
internal static class Points
{
    /// <summary>
    /// Call this before agreeing with a peer's point, because a private half held in the secure
    /// keystore cannot check the point there.
    /// </summary>
    public static bool IsValid(byte[] point)
        => P256.IsPoint(point);
}
