using System.Threading;
using System.Threading.Tasks;
using Pelratix.Core.Identities;
using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Ports;

/// <summary>
/// Sessions and the keyring — the seam the encrypted store implements now and a SQLite
/// mirror implements later. Absent atoms are fresh: no session with a peer device, no keyring
/// left.
/// </summary>
public interface ISessions
{
    /// <summary>One session: the chain state, the secret, and per the S-3 rule our rewrap material.</summary>
    Task<Sessions> SessionsAsync(DeviceAddress peer, CancellationToken cancellationToken);

    /// <summary>Overwrite one session — the receiving path's candidate, or the sending path's endorsed ratchet.</summary>
    Task SaveSessionsAsync(DeviceAddress peer, Sessions sessions, CancellationToken cancellationToken);

    /// <summary>Our skipped media keys (secret), possibly empty.</summary>
    Task<Keyring> KeyringAsync(CancellationToken cancellationToken);
    /// <summary>Overwrite the keyring — the post-sweep keyring above the sweep pointer, after sending.</summary>
    Task SaveKeyringAsync(Keyring keyring, CancellationToken cancellationToken);
}
