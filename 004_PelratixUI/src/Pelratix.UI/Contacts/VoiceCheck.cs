using Pelratix.Core.Identities;

namespace Pelratix.UI.Contacts;

/// <summary>
/// Announces the peer whose keys a “Verify by call” call checks.
/// </summary>
public sealed class VoiceCheck
{
    /// <summary>The peer whose keys this call verifies — null when no check runs.</summary>
    public Address? Peer { get; private set; }

    public event Action? Changed;

    public void Begin(Address peer)
    {
        Peer = peer;
        Changed?.Invoke();
    }

    public void End()
    {
        if (Peer is null)
        {
            return;
        }

        Peer = null;
        Changed?.Invoke();
    }
}
