using System.Text.Json;

namespace Pelratix.Core.Ratchets;

/// <summary>
/// Your prekeys (X3DH), kept while senders introduced to them may still arrive. The key pair
/// behind a prekey may live in the platform's secure keystore, in which case only its
/// <see cref="KeyPair.Handle"/> is held here.
/// </summary>
public sealed record Keyring(IReadOnlyList<Prekey> Prekeys)
{
    /// <summary>
    /// A keyring with no prekeys.
    /// </summary>
    public static Keyring Empty { get; } = new(Array.Empty<Prekey>());

    /// <summary>
    /// How often you open a fresh prekey.
    /// </summary>
    public static readonly TimeSpan RotateEvery = TimeSpan.FromDays(7);

    /// <summary>
    /// How long a prekey is kept after it was created, so that the senders who fetched its bundle
    /// late can still introduce themselves to it.
    /// </summary>
    public static readonly TimeSpan KeptFor = TimeSpan.FromDays(3) * 7;

    /// <summary>
    /// The prekey you are offering now, senders already introduced to the others notwithstanding.
    /// </summary>
    public Prekey? Current
        => Prekeys.Count > 0 ? Prekeys[^1] : null;

    /// <summary>
    /// The prekey with the given id, when you still hold one.
    /// </summary>
    public Prekey? Find(uint id)
        => Prekeys.FirstOrDefault(prekey => prekey.Id == id);

    /// <summary>
    /// This keyring with the given introduction spent against its prekey.
    /// </summary>
    public Keyring Spend(Introduction introduction)
    {
        // The keyring is never changed in place. Spending always returns a new keyring, even when
        // nothing in it changes.
        var spent = new List<Prekey>();

        // Only the prekey whose id matches is spent. If the introduction names a prekey that is no
        // longer held, every entry is carried over as it was.
        spent.AddRange(Prekeys.Select(prekey => prekey.Id == introduction.PrekeyId
                                                    ? prekey.Spend(introduction)
                                                    : prekey));

        return new Keyring(spent);
    }

    /// <summary>
    /// Whether the current prekey is old enough to earn a successor.
    /// </summary>
    public bool IsDue(DateTimeOffset now)
        => Current is null ||
           Current.CreatedAt + RotateEvery <= now;

    /// <summary>
    /// This keyring rotated at the given moment: a successor for the current prekey, with the
    /// predecessors old enough to retire dropped.
    /// </summary>
    public async Task<Keyring> RotateAsync(DateTimeOffset now)
    {
        // An empty keyring starts at id 1. Otherwise the new id is one past the current prekey's
        // id.
        var id = Current is null
                     ? 1u
                     : Current.Id + 1;
        var kept = new List<Prekey>();

        // The comparison is strict, so a prekey exactly KeptFor (21 days) old is dropped. With a
        // rotation every 7 days, the prekey from day 0 goes at day 21, leaving the ones from days
        // 7 and 14 plus the new one.
        kept.AddRange(Prekeys.Where(prekey => prekey.CreatedAt + KeptFor > now));

        // This must be added last, because Current reads the final entry and has to return this
        // new prekey.
        kept.Add(
            await Prekey.CreateAsync(
                id,
                now
            )
        );

        return new Keyring(kept);
    }

    // MARK: - Encoding

    /// <summary>
    /// The JSON form of this keyring.
    /// </summary>
    public byte[] Encode()
        => JsonSerializer.SerializeToUtf8Bytes(
            this,
            RatchetJson.Default.Keyring
        );

    /// <summary>
    /// Decodes a keyring from its JSON form.
    /// </summary>
    public static Keyring Decode(ReadOnlySpan<byte> bytes)
        => JsonSerializer.Deserialize(bytes, RatchetJson.Default.Keyring) ??
           Empty;
}
