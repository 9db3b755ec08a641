using Pelratix.Client.Sessions;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Entry;

/// <summary>
/// Decides where the app opens: the welcome ceremony or the chats, from whether
/// this device already has an account. The markup is only a busy placeholder;
/// this holds the route and the session it reads.
/// </summary>
[Route("/")]
public partial class Start : ComponentBase
{
    [Inject]
    private Session Session { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        if (Session.Stage == Stage.Starting)
        {
            await Session.StartAsync(CancellationToken.None);
        }

        Navigation.NavigateTo(Session.Stage switch
        {
            Stage.Open => "/chats",
            Stage.Locked => "/unlock",
            Stage.Onboarding when Session.IsLinkedDevice => "/passcode",
            Stage.Onboarding => "/server",
            Stage.Linking => "/link",
            _ when Session.WasUnlinked => "/unlinked",
            _ => "/welcome",
        }, replace: true);
    }
}
