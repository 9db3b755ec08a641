/*
 * Re-renders the chat list banners whenever the session, burner countdown or inbox raises Changed,
 * subscribing to all three at initialization and unsubscribing at disposal.
 */
namespace Pelratix.UI.Chats;

using Pelratix.Client.Sessions;
using Pelratix.UI.Entry;
using Microsoft.AspNetCore.Components;

public partial class ListBanners : IDisposable
{
    [Inject]
    private Session Session { get; set; } = null!;
    [Inject]
    private BurnerCountdown Countdown { get; set; } = null!;
    [Inject]
    private Inbox Inbox { get; set; } = null!;
    private bool _isEnding;
    /// <summary>
    /// True only when the countdown has a remaining time at or below Warning; a null Left gives
    /// false.
    /// </summary>
    private bool IsEndingSoon =>
        Countdown.Left is { } left
        && left <= BurnerCountdown.Warning;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Session.Changed -= OnChanged;
        Countdown.Changed -= OnChanged;
        Inbox.Changed -= OnChanged;
    }

    protected override void OnInitialized()
    {
        Session.Changed += OnChanged;
        Countdown.Changed += OnChanged;
        Inbox.Changed += OnChanged;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, whichever thread raises the
    /// event.
    /// </summary>
    void OnChanged()
        => InvokeAsync(StateHasChanged);
}
