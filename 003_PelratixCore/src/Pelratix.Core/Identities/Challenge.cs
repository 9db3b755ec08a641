using System.Text;

namespace Pelratix.Core.Identities;

/// <summary>
/// The text a login signature covers: a domain tag, the relay's own address and a nonce that
/// relay issued.
/// </summary>
public sealed record Challenge(string Relay, byte[] Nonce)
{
    /// <summary>How many random bytes a nonce holds.</summary>
    public const int NonceLength = 32;

    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("pelratix/login/v1\n");

    public byte[] Statement()
    {
        var bytes = new List<byte>();
        bytes.AddRange(Domain);
        // Lowercased so a relay name in any case signs the same bytes. The newline ends the relay
        // name before the raw nonce.
        bytes.AddRange(Encoding.UTF8.GetBytes(Relay.ToLowerInvariant()));
        bytes.Add((byte)'\n');
        bytes.AddRange(Nonce);
        return [.. bytes];
    }
}
