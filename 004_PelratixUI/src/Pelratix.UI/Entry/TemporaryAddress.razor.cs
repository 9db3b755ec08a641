/*
 * Backs the temporary-address page by reading the pending temporary address and its optional
 * lifetime from the injected Session and building the title and warning text from them. When a
 * lifetime exists, a one-minute timer re-renders the page so the expiry clock time in Lead keeps
 * moving. StartAsync asks the session to start and moves to /chats on success, Back returns to the
 * protection settings, and disposal always drops the temporary state.
 */
using Pelratix.Client.Sessions;
using Pelratix.UI.Glass;
using Pelratix.UI.Layout;
using Pelratix.UI.Settings;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Entry;

public partial class TemporaryAddress : IDisposable
{
    [Inject]
    private Session Session { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private WindowSize WindowSize { get; set; } = null!;

    private System.Threading.ITimer? _minute;
    private bool _isStarting;

    private string Title =>
        Session.TemporaryLifetime is { } lifetime
            ? Messages.Format(Messages.Temporary.ForTitle, BurnerTime.Span(lifetime))
            : Messages.Temporary.OnceTitle;

    private string Lead =>
        Session.TemporaryLifetime is { } lifetime
            ? Messages.Format(
                Messages.Temporary.ForLead,
                Times.Clock(Session.Clock.GetUtcNow() + lifetime)
              )
            : Messages.Temporary.OnceLead;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        _minute?.Dispose();
        // Runs on every teardown, so the temporary state is dropped whether the page is left by
        // Back, by a successful start or by the redirect home.
        Session.DropTemporary();
    }

    protected override void OnInitialized()
    {
        if (Session.TemporaryAddress is null)
        {
            Navigation.NavigateTo("/", forceLoad: false, replace: true);
            return;
        }

        if (Session.TemporaryLifetime is not null)
        {
            // The timer callback runs off the renderer's context, so StateHasChanged goes through
            // InvokeAsync, and the returned task is discarded.
            _minute = Session.Clock.CreateTimer(
                _ => _ = InvokeAsync(StateHasChanged),
                null,
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(1)
            );
        }
    }

    private static string Lines(Pelratix.Core.Identities.Address address) =>
        AddressLines.Of(address);

    private async Task StartAsync()
    {
        // Ignores a second click while the first start is still awaited; the finally clears the
        // flag even if the call throws, and then nothing navigates.
        if (_isStarting)
            return;

        _isStarting = true;
        bool started;

        try
        {
            started = await Session.StartTemporaryAsync(CancellationToken.None);
        }
        finally
        {
            _isStarting = false;
        }

        if (started)
            Navigation.NavigateTo("/chats", forceLoad: false, replace: true);
    }

    private void Back() =>
        Navigation.NavigateTo(
            SettingsSections.Href(SettingsSection.Protection),
            forceLoad: false,
            replace: true
        );
}
