using System.Threading;
using System.Threading.Tasks;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Ports;

/// <summary>
/// OS secure storage for the identity's secret — the one exception to a device's whole
/// state living in its encrypted store. Where it would survive on that platform (a user keychain,
/// surviving reinstalls), so <see cref="ReadAsync"/> can find it again where the state has
/// vanished.
/// </summary>
public interface IKeychain
{
    /// <summary>The remembered secret, or <c>null</c> when this platform doesn't keep it at all.</summary>
    Task<IdentitySecret?> ReadAsync(CancellationToken cancellationToken);

    /// <summary>Remember it — identity creation.</summary>
    Task WriteAsync(IdentitySecret secret, CancellationToken cancellationToken);

    /// <summary>Nuke.</summary>
    Task ForgetAsync(CancellationToken cancellationToken);
}
