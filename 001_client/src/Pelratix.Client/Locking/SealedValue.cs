namespace Pelratix.Client.Locking;

/// <summary>
/// What stored value gives when read through the seal — <paramref name="Value"/> being what
/// it was written as, which may be none at all, and <paramref name="IsIntact"/> separating
/// a missing value from one that was there and is not to be believed.
/// </summary>
internal readonly record struct SealedValue(string? Value, bool IsIntact)
{
    /// <summary>What a value whose seal does not hold reads as.</summary>
    public static SealedValue Broken => new(null, false);
}
