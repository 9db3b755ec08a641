using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Ports;

/// Cryptographic primitives, implemented outside this assembly.
public interface ICryptography
{
	Task<KeyPair> CreateKeyAsync();

	/// A lasting key for the use <paramref name="use" /> names.
	Task<KeyPair> CreateLastingKeyAsync(KeyUse use);

	Task<byte[]> AgreeAsync(KeyPair own, byte[] point);
	Task<byte[]> SignAsync(KeyPair own, byte[] data);
	/// <summary>
	/// Verification takes only a point, no key pair, unlike signing.
	/// </summary>
	Task<bool> VerifyAsync(byte[] point, byte[] data, byte[] signature);

	/// <summary>
	/// Sealing and opening share one parameter order: key, nonce, text, associated data.
	/// </summary>
	Task<byte[]> SealAsync(byte[] key, byte[] nonce, byte[] plaintext, byte[] associatedData);
	Task<byte[]> OpenAsync(byte[] key, byte[] nonce, byte[] sealedText, byte[] associatedData);
}
