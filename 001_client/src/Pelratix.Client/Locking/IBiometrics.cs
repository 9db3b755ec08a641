namespace Pelratix.Client.Locking;

/// <summary>
/// Unlocking by biometrics instead of retyping the passcode — Face ID and Touch ID on a phone,
/// the system's on a desktop, whichever the platform offers.
/// </summary>
/// <remarks>
/// Whatever this stores belongs to this device alone, and stays sealed behind the biometrics:
/// the system releases it against a fresh biometric check. So the passcode never rests anywhere
/// readable. What remains on the device is a token that opens that one item — as meaningful to
/// a thief as the biometrics that unseal it, and as worthless off this device.
/// </remarks>
public interface IBiometrics
{
    /// <summary>What this device's biometrics are — <see cref="BiometryKind.None"/> where there are none to use.</summary>
    BiometryKind Kind { get; }

    /// <summary>Whether a passcode is remembered right now.</summary>
    bool IsRemembered { get; }

    /// <summary>
    /// Remembers the passcode once this device has been proven to know it, rather than trusting
    /// whatever was typed for it just now. Returns whether it was remembered.
    /// </summary>
    Task<bool> RememberAsync(string passcode, PromptText prompt, CancellationToken cancellationToken);

    /// <summary>
    /// Reads the remembered passcode back by asking for <paramref name="prompt"/>; or
    /// <see langword="null"/> where nothing is remembered or the reading is refused.
    /// </summary>
    Task<string?> RecallAsync(PromptText prompt, CancellationToken cancellationToken);

    /// <summary>
    /// Stops remembering — the passcode changed, or the lock went away, and a remembered passcode
    /// could let the app past where it should now refuse.
    /// </summary>
    void Forget();
}
