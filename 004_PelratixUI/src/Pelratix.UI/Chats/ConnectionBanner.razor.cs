/*
 * Picks banner text from link and network state and re-renders whenever either changes.
 * OnInitialized subscribes to both Session and Network, Dispose unsubscribes both, and the first
 * render starts network watching. Reason is null once connected, and a lost network takes
 * precedence over any relay failure.
 */
using Pelratix.Client.Relay;
using Pelratix.Client.Sessions;
using Pelratix.Transport;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Chats;

/// <summary>
/// In-shell link state between topbar and sidebar.
/// Offline, refused, and searching live here.
/// Online is no banner.
/// </summary>
public partial class ConnectionBanner : IDisposable
{
    private bool _isExplaining;

    [Parameter] public bool IsOnPhone { get; set; }
    [Inject] private Session Session { get; set; } = default!;
    [Inject] private INetwork Network { get; set; } = default!;

    /// <summary>User copy for why there is no connection.</summary>
    private string? Reason
    {
        get
        {
            if (Session.Link.IsConnected) return null;
            if (!Network.IsOnline) return Messages.Dialogue.NoNetwork;
            // With the network up, a known relay failure names its cause; any other value,
            // including no failure yet, shows the connecting text.
            return Session.Link.LastFailure switch
            {
                RelayFailure.WrongName => Messages.Server.WrongName,
                RelayFailure.Refused => Messages.Server.Refused,
                RelayFailure.OtherProtocol => Messages.Server.OtherProtocol,
                _ => Messages.Chats.Connecting,
            };
        }
    }

    /// <summary>
    /// Example: an OtherProtocol failure formats OtherProtocolDetail with the relay's host, or with
    /// the server title when there is no relay. Unlisted failures fall back to the refused detail.
    /// </summary>
    private string Detail => Messages.Format(Session.Link.LastFailure switch
    {
        RelayFailure.OtherProtocol => Messages.Server.OtherProtocolDetail,
        RelayFailure.WrongName => Messages.Server.WrongNameDetail,
        _ => Messages.Server.RefusedDetail,
    }, Session.Relay?.Address.Host ?? Messages.Server.Title);

    /// <summary>Server answered, so the failure is not the network.</summary>
    private bool IsRefused => Session.Link.LastFailure is RelayFailure.OtherProtocol
        or RelayFailure.WrongName or RelayFailure.Refused;

    public void Dispose()
    {
        Session.Changed -= OnChanged;
        Network.Changed -= OnChanged;
    }

    protected override void OnInitialized()
    {
        Session.Changed += OnChanged;
        Network.Changed += OnChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Watching starts only after the first render and uses CancellationToken.None, so nothing
        // here cancels it.
        if (firstRender) await Network.WatchAsync(CancellationToken.None);
    }

    /// <summary>Link or network changed.</summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);
}
