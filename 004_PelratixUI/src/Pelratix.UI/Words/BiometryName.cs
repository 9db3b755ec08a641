using Pelratix.Client.Locking;

namespace Pelratix.UI.Words;

/// <summary>What the device's biometric unlock is called, and how it is explained.</summary>
public static class BiometryName
{
    /// <summary>The name of the biometry, like "Face ID"; a generic word when the kind has no name of its own.</summary>
    public static string Of(BiometryKind kind) => kind switch
    {
        BiometryKind.FaceId => Messages.Biometry.FaceId,
        BiometryKind.TouchId => Messages.Biometry.TouchId,
        BiometryKind.WindowsHello => Messages.Biometry.WindowsHello,
        _ => Messages.Biometry.Biometrics,
    };

    /// <summary>The note under the biometric unlock setting.</summary>
    public static string NoteOf(BiometryKind kind) =>
        kind is BiometryKind.WindowsHello ? Messages.Protection.BiometricsNoteWindowsHello : Messages.Protection.BiometricsNote;
}
