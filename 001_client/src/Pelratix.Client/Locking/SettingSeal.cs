namespace Pelratix.Client.Locking;

using System.Security.Cryptography;
using System.Text;
using Pelratix.Core.Primitives;
using Storage;

/// <summary>
/// The seal over the settings: whether one is required, and the two keys derived from
/// the device secret once it has been given — one that seals stored values, and one
/// that the duress code is sealed with. Both are empty when there is no secret.
/// </summary>
internal sealed class SettingSeal
{
    private readonly Func<bool> _isRequired;

    private byte[]? _settingsKey;

    public SettingSeal(Func<bool> isRequired) => _isRequired = isRequired;

    /// <summary>Whether a device secret has been taken, even an absent one.</summary>
    public bool IsReady { get; private set; }

    /// <summary>What the duress code is sealed with — <see langword="null"/> when there is no device secret.</summary>
    public byte[]? DuressKey { get; private set; }

    /// <summary>Whether stored values must carry an intact seal to be read.</summary>
    public bool IsRequired => _isRequired();

    /// <summary>Takes the device secret, deriving both keys from it when there is one.</summary>
    public void Use(byte[]? deviceSecret)
    {
        // Keys from an earlier secret are wiped before new ones are derived. IsReady is set even
        // when the secret is absent.
        Forget();

        IsReady = true;
        if (deviceSecret is null)
        {
            return;
        }

        // Each key has its own label, so the two keys differ even though both come from one
        // secret.
        _settingsKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, deviceSecret, 32, [], SettingsLabel);
        DuressKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, deviceSecret, 32, [], DuressLabel);
    }

    /// <summary>Wipes both keys and drops them.</summary>
    public void Forget()
    {
        CryptographicOperations.ZeroMemory(_settingsKey);
        CryptographicOperations.ZeroMemory(DuressKey);
        _settingsKey = null;
        DuressKey = null;
        IsReady = false;
    }

    /// <summary>
    /// A value with its seal fastened on when there is a key to seal it with — and the
    /// value plain when there is not.
    /// </summary>
    public string Seal(string key, string value)
    {
        byte[]? key_ = _settingsKey;
        return key_ is null ? value : $"{value}{Separator}{Convert.ToBase64String(Mac(key_, key, value))}";
    }

    /// <summary>
    /// Whether what is stored under a key is what it was written as, and its value. When
    /// no seal is required the value is taken as it stands; otherwise a missing, malformed
    /// or wrong seal reads as <see cref="SealedValue.Broken"/>.
    /// </summary>
    public SealedValue Open(string key, string? stored)
    {
        if (!IsRequired)
        {
            // When no seal is required, everything before the first separator is taken and any
            // seal is dropped unchecked.
            return new SealedValue(stored?.Split(Separator)[0], true);
        }

        int at = stored?.LastIndexOf(Separator) ?? -1;
        // When a seal is required but there is no key, every stored value reads as broken.
        if (stored is null || at < 0 || _settingsKey is not { } key_ || Encoded.FromBase64(stored[(at + 1)..]) is not { } sealed_)
        {
            return SealedValue.Broken;
        }

        string value = stored[..at];
        // The seal is compared in fixed time, so how long the check takes does not depend on how
        // much of it matches.
        return !CryptographicOperations.FixedTimeEquals(sealed_, Mac(key_, key, value)) ? SealedValue.Broken : new SealedValue(value, true);
    }

    /// <summary>
    /// The name is sealed along with the value, so a sealed value moved under another name does not
    /// open.
    /// </summary>
    private static byte[] Mac(byte[] signing, string key, string value)
        => HMACSHA256.HashData(signing, Encoding.UTF8.GetBytes(key + "\n" + value));

    /// <summary>Between a value and its seal.</summary>
    private const char Separator = '|';

    /// <summary>What each key is derived for, so the two never coincide.</summary>
    private static readonly byte[] SettingsLabel = "pelratix/settings/v1"u8.ToArray();

    private static readonly byte[] DuressLabel = "pelratix/duress/v1"u8.ToArray();
}
