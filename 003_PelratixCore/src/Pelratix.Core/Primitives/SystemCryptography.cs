/*
 * Performs P-256 key creation, ECDH agreement, ECDSA signing and AES-GCM sealing through the
 * platform cryptography classes, using P256 to convert between the 65-byte point in KeyPair and
 * ECParameters. Points are checked against the curve before use. Signatures are forced to low S
 * when signing, and high-S signatures are rejected when verifying.
 */
using System.Security.Cryptography;
using Pelratix.Core.Ports;
using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Primitives;

public sealed class SystemCryptography : ICryptography
{
    private const int TagLength = 16;

    /// <summary>
    /// The temporary key object is disposed after export, so only the exported scalar and point
    /// remain.
    /// </summary>
    public Task<KeyPair> CreateKeyAsync()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var parameters = ecdh.ExportParameters(true);
        return Task.FromResult(new KeyPair(parameters.D!, P256.PointOf(parameters.Q)));
    }

    /// <summary>
    /// The use argument is ignored; a lasting key is an ordinary fresh key here.
    /// </summary>
    public Task<KeyPair> CreateLastingKeyAsync(KeyUse use) => CreateKeyAsync();

    public Task<byte[]> AgreeAsync(KeyPair own, byte[] point)
    {
        // Off-curve points are rejected before any agreement; the result is the raw shared secret,
        // not hashed.
        if (!P256.IsPoint(point)) throw new CryptographicException("The point is not on P-256.");
        using var ecdh = ECDiffieHellman.Create(Parameters(own));
        using var peer = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = P256.Coordinates(point),
        });
        return Task.FromResult(ecdh.DeriveRawSecretAgreement(peer.PublicKey));
    }

    public Task<byte[]> SignAsync(KeyPair own, byte[] data)
    {
        using var ecdsa = ECDsa.Create(Parameters(own));
        // Signs as 64-byte r‖s and forces low S, which matches what VerifyAsync requires.
        return Task.FromResult(P256.LowS(ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    public Task<bool> VerifyAsync(byte[] point, byte[] data, byte[] signature)
    {
        // High-S or malformed input and platform failures all return false instead of throwing.
        if (!P256.IsPoint(point) || !P256.IsLowS(signature)) return Task.FromResult(false);
        try
        {
            using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = P256.Coordinates(point) });
            return Task.FromResult(ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        }
        catch (CryptographicException)
        {
            return Task.FromResult(false);
        }
    }

    public Task<byte[]> SealAsync(byte[] key, byte[] nonce, byte[] plaintext, byte[] associatedData)
    {
        // The output is the ciphertext followed by the 16-byte tag, so a 10-byte plaintext gives
        // 26 bytes.
        var sealed_ = new byte[plaintext.Length + TagLength];
        using var aes = new AesGcm(key, TagLength);
        aes.Encrypt(nonce, plaintext, sealed_.AsSpan(..^TagLength), sealed_.AsSpan(^TagLength..), associatedData);
        return Task.FromResult(sealed_);
    }

    public Task<byte[]?> OpenAsync(byte[] key, byte[] nonce, byte[] sealedText, byte[] associatedData)
    {
        // Input shorter than a tag returns null. A 16-byte input opens to an empty plaintext if
        // its tag verifies, and a failed tag check also returns null.
        if (sealedText.Length < TagLength) return Task.FromResult<byte[]?>(null);
        try
        {
            var plaintext = new byte[sealedText.Length - TagLength];
            using var aes = new AesGcm(key, TagLength);
            aes.Decrypt(nonce, sealedText[..^TagLength], sealedText[^TagLength..], plaintext, associatedData);
            return Task.FromResult<byte[]?>(plaintext);
        }
        catch (CryptographicException)
        {
            return Task.FromResult<byte[]?>(null);
        }
    }

    private static ECParameters Parameters(KeyPair key) => new()
    {
        Curve = ECCurve.NamedCurves.nistP256,
        D = key.Private,
        Q = P256.Coordinates(key.Point),
    };
}
