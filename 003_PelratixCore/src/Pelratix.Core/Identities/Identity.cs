/*
 * Holds an identity's two P-256 key pairs, one for signing and one for agreement, created fresh
 * through Crypto.Current or restored from an IdentitySecret. Public keys and address are fixed at
 * construction; signing, proving, agreement and export use the private halves, which Dispose
 * wipes, so each then throws ObjectDisposedException.
 */
using System.Security.Cryptography;
using Pelratix.Core.Ports;
using Pelratix.Core.Primitives;
using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Identities;

/// A person's long-term keys.
///
/// The signing key is the reason the whole project exists: its public part is a
/// person's identity here, and it signs what the identity vouches for.
public sealed class Identity : IDisposable
{
  readonly KeyPair _signing;
  readonly KeyPair _agreement;

  bool _isDisposed;

  private Identity(KeyPair signing, KeyPair agreement)
  {
    _signing = signing;
    _agreement = agreement;
    PublicKeys = new(
      P256.PublicKeyInfo(signing.Point), P256.PublicKeyInfo(agreement.Point)
    );
    // Derived once from PublicKeys, so the address always matches the keys a Proof carries.
    Address = PublicKeys.Address;
  }

  public PublicKeys PublicKeys { get; }
  public Address Address { get; }

  public static async Task<Identity> CreateAsync() => new(
    await Crypto.Current.CreateLastingKeyAsync(KeyUse.Signing),
    await Crypto.Current.CreateLastingKeyAsync(KeyUse.Agreement)
  );

  /// <summary>
  /// A key that is not P-256 throws here instead of yielding null, unlike IdentitySecret's Decode
  /// methods.
  /// </summary>
  public static Identity Restore(IdentitySecret secret) => new(
    P256.KeyOfPrivateKeyInfo(secret.Signing)
      ?? throw new CryptographicException("The signing key is not a P-256 key."),
    P256.KeyOfPrivateKeyInfo(secret.Agreement)
      ?? throw new CryptographicException("The agreement key is not a P-256 key.")
  );

  public IdentitySecret Export()
  {
    ObjectDisposedException.ThrowIf(_isDisposed, this);

    return new(P256.PrivateKeyInfo(_signing), P256.PrivateKeyInfo(_agreement));
  }

  public Task<byte[]> SignAsync(byte[] data)
  {
    ObjectDisposedException.ThrowIf(_isDisposed, this);

    return Crypto.Current.SignAsync(_signing, data);
  }

  public async Task<Proof> ProveAsync(Challenge challenge) => new(
    Address, PublicKeys, challenge.Nonce, await SignAsync(challenge.Statement())
  );

  public void Dispose()
  {
    // Set before wiping so the guarded methods refuse the zeroed keys; PublicKeys and Address stay
    // readable.
    _isDisposed = true;

    CryptographicOperations.ZeroMemory(_signing.Private);
    CryptographicOperations.ZeroMemory(_agreement.Private);
  }

  internal Task<byte[]> AgreeWithAsync(byte[] point)
  {
    ObjectDisposedException.ThrowIf(_isDisposed, this);

    return _agreement.AgreeWithAsync(point);
  }
}
