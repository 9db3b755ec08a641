namespace Pelratix.Client.Locking;

/// <summary>Which biometrics a device offers for unlocking, if any.</summary>
public enum BiometryKind
{
    /// <summary>
    /// A device reporting this has no biometrics to unlock with.
    /// </summary>
    None,
    FaceId,
    TouchId,
    Biometrics,
    WindowsHello
}
