namespace Pelratix.Core.Envelopes;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// The one shape every opening in the system answers with: the plaintext, a progress, a
/// page, a chain entry, a gift, an acceptance - each either opened or refused, and refused
/// once every reason has the one reply that lets the envelope be dropped: two openings that
/// fail on different keys - the conversation is tried before the lookup, so neither a read
/// answering at all nor which answer, once one has, says who holds a mailbox.
/// </summary>
public sealed record Opening
{
    /// <summary>
    /// Private, so Opened and Refused are the only ways in, and each sets exactly one of Plaintext
    /// and Refusal.
    /// </summary>
    Opening(byte[]? plaintext, EnvelopeRefusal? refusal) =>
        (Plaintext, Refusal) = (plaintext, refusal);

    /// <summary>The plaintext a refused opening never has.</summary>
    public byte[]? Plaintext { get; }

    /// <summary>The reason a refused opening has, and an opened one never.</summary>
    public EnvelopeRefusal? Refusal { get; }

    /// <summary>
    /// This tests Refusal alone, and the attribute then promises Plaintext too, which holds only
    /// because Opened is the sole path leaving Refusal null.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Plaintext))]
    [MemberNotNullWhen(false, nameof(Refusal))]
    public bool IsOpened => Refusal is null;

    public static Opening Opened(byte[] plaintext) => new(plaintext, null);

    public static Opening Refused(EnvelopeRefusal refusal) => new(null, refusal);
}
