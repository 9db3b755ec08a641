namespace Pelratix.Core.Ratchets;

/// <summary>
/// What an envelope says in clear about the ratchet it was sealed under: the session it belongs
/// to, the introduction while the peer has not answered, the sender's current key and the two
/// counters that place the message on its chain.
/// </summary>
/// <param name="Session">The 8 bytes that name the session.</param>
/// <param name="Introduction">Carried until the peer answers; null after.</param>
/// <param name="Point">The sender's current ratchet key, an uncompressed P-256 point.</param>
/// <param name="PreviousCount">Length of the sender's previous sending chain.</param>
/// <param name="Number">Position of this message on the sending chain.</param>
public sealed record RatchetHeader(byte[] Session, Introduction? Introduction, byte[] Point, uint PreviousCount, uint Number);

/// <summary>
/// The X3DH introduction a first envelope carries: the initiator's ephemeral key and the prekey it agreed with.
/// </summary>
public sealed record Introduction(byte[] Ephemeral, uint PrekeyId);

/// <summary>
/// A message key held back for an envelope that has not arrived yet.
/// </summary>
/// <param name="Point">The peer key whose chain the message belongs to.</param>
/// <param name="Number">The message's position on that chain.</param>
/// <param name="Key">The message key.</param>
/// <param name="SkippedAt">When it was held back, for ageing out.</param>
public sealed record SkippedKey(byte[] Point, uint Number, byte[] Key, DateTimeOffset SkippedAt)
{
    /// <summary>Whether this is the key of the message the header names.</summary>
    public bool Matches(RatchetHeader header) =>

        Number == header.Number && Point.AsSpan().SequenceEqual(header.Point);
}
