namespace Pelratix.Core.Identities;

/// The answer to a challenge: the address of a device, the keys that make that address,
/// and a signature those keys produced over the statement with its own nonce.
///
/// The address is checked against the keys on verification, so a proof cannot claim
/// somebody else's address.
///
/// The keys go along because what is needed is to know whether they really answered,
/// and that can only be checked against them. The device says which of them it was.
public sealed record Proof(
  Address Address,
  PublicKeys Keys,
  byte[] Nonce,
  byte[] Signature
)
{
  /// <summary>
  /// This is not part of the positional constructor, so it keeps its default unless set with init.
  /// </summary>
  public DeviceId Device { get; init; }

  /// Where the proof claims to come from.
  public DeviceAddress From => new(Address, Device);

  /// Whether this is the reply the challenge asked for — an answer from the
  /// identity's own primary keys. The ratchets, which answer for their sessions,
  /// check <see cref="AnswersAsync(Challenge, DeviceList)"/> instead.
  public async Task<bool> AnswersAsync(Challenge challenge)
  {
    // Cheap checks come before the signature. The nonce check stops a proof made for an earlier
    // challenge from being replayed.
    if (
      !Device.IsPrimary
      || !Keys.Matches(Address)
      || !Nonce.AsSpan().SequenceEqual(challenge.Nonce)
    ) return false;

    // The statement is rebuilt from the verifier's own challenge, never taken from the proof.
    return await Keys.VerifiesAsync(challenge.Statement(), Signature);
  }

  /// Whether this is the reply <paramref name="challenge"/> asked for from a linked device.
  ///
  /// The keys must be the ones <paramref name="devices"/> lists for that device on that
  /// identity, because saying a device signed something is nothing without saying which.
  public async Task<bool> AnswersAsync(Challenge challenge, DeviceList devices)
  {
    // A linked device's keys do not derive the address, so the list's owner stands in for
    // Keys.Matches. Both id and keys must match one entry.
    if (
      Device.IsPrimary
      || devices.Owner != Address
      || !devices.Linked.Any(linked => linked.Id == Device && linked.Keys == Keys)
      || !Nonce.AsSpan().SequenceEqual(challenge.Nonce)
    ) return false;

    return await Keys.VerifiesAsync(challenge.Statement(), Signature);
  }
}
