namespace Pelratix.Core.Identities;

/// <summary>
/// <para>
/// The human face of an <see cref="Identity"/>: twenty symbols of a Crockford base32 alphabet.
/// The alphabet sorts by value and never contains i, l, o or u, so a symbol reads the same
/// whatever the font.
/// </para>
/// <para>
/// The symbols spell the first hundred bits of <see cref="PublicKeys.Fingerprint"/>, most
/// significant bit first.
/// </para>
/// </summary>
public readonly record struct Address : IEquatable<Address>
{
    /// <summary>Symbols an address holds.</summary>
    public const int Length = 20;

    private const string Alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
    private const int GroupLength = 4;
    private const int BitsPerSymbol = 5;

    private readonly string symbols;

    private Address(string symbols) => this.symbols = symbols;

    /// <summary>The symbols unbroken.</summary>
    public string Symbols => symbols;

    /// <summary>Prefix, five groups of four separated by hyphens: <c>#07rs-mz8k-…</c></summary>
    public string Display => '#' + string.Join('-', Symbols.Chunk(GroupLength).Select(group => new string(group)));

    /// <summary>Prefix, four, mark, four: <c>#07rs…mg3t</c></summary>
    public string Short => '#' + Symbols[..GroupLength] + '…' + Symbols[^GroupLength..];

    public static Address Of(PublicKeys keys) => FromFingerprint(keys.Fingerprint());

    /// <summary>
    /// Spaces, tabs, hyphens and the visual # all vanish; case, i, l, and o fold. After that a
    /// valid address is twenty symbols and nothing else.
    /// </summary>
    public static bool TryParse(string text, out Address address)
    {
        address = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Room for exactly twenty symbols; separators never take a slot.
        Span<char> symbols = stackalloc char[Length];
        var count = 0;
        foreach (var character in text)
        {
            switch (character)
            {
                case ' ' or '\t' or '-' or '#':
                    continue;
            }
            // Lowercase first, so I, L and O fold as well. A u is never folded and fails the
            // alphabet test.
            var symbol = Fold(char.ToLowerInvariant(character));
            // The count test comes before the write, so a twenty-first symbol fails instead of
            // running past the span.
            if (count == Length || !Alphabet.Contains(symbol, StringComparison.Ordinal)) return false;
            symbols[count++] = symbol;
        }
        if (count != Length) return false;

        address = new Address(new string(symbols));
        return true;
    }

    public override string ToString() => Display;

    internal static Address FromFingerprint(ReadOnlySpan<byte> fingerprint)
    {
        // 20 × 5 bits, read out as a bit-stream: a five-bit window from a pair of bytes, MSB first.
        Span<char> symbols = stackalloc char[Length];
        for (var index = 0; index < Length; index++)
        {
            var bit = index * BitsPerSymbol;
            // The last window starts at bit 95 and reads bytes 11 and 12, so the fingerprint must
            // hold at least thirteen bytes.
            var pair = fingerprint[bit / 8] << 8 | fingerprint[bit / 8 + 1];
            // Shift by 11 minus the bit's offset in its byte, then keep five bits. At index 1, bit
            // 5 gives a shift of 6.
            symbols[index] = Alphabet[pair >> 16 - BitsPerSymbol - bit % 8 & 31];
        }
        return new Address(new string(symbols));
    }

    private static char Fold(char symbol) => symbol switch { 'i' or 'l' => '1', 'o' => '0', _ => symbol };
}
