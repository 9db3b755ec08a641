using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;

namespace Pelratix.Client.Sessions;

/// The single peer search behind the new conversation panel. A new
/// search cancels the one in flight, so a search that started earlier
/// cannot overwrite a later one's result.
public sealed class PeerSearch(Session session) : IDisposable
{
    private Session _session = session;
    private CancellationTokenSource? _lookup;

    /// Searches the peer with this address. Cancels any
    /// search already in flight; a search that finishes anyway
    /// and is no longer the current one returns null.
    public async Task<ContactSearch?> FindAsync(Address address,
        CancellationToken cancellationToken)
    {
        Cancel();
        Correspondence? correspondence = _session.Correspondence;
        if (correspondence is null)
            return null;
        CancellationTokenSource lookup = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        _lookup = lookup;
        try
        {
            ContactSearch result = await correspondence
                .AddAsync(address, lookup.Token);
            return ReferenceEquals(_lookup, lookup) ? result : null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// Cancels the search in flight.
    public void Cancel()
    {
        _lookup?.Cancel();
        _lookup?.Dispose();
        _lookup = null;
    }

    /// Cancels the search in flight.
    public void Dispose() => Cancel();
}
