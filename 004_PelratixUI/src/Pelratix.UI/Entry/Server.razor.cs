using Pelratix.Client.Relay;
using Pelratix.Client.Sessions;
using Pelratix.Transport;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Pelratix.UI.Glass;

namespace Pelratix.UI.Entry;

/// <summary>
/// Code behind for the server screen: the address field the onboarding
/// ceremony hands control to, its live status line while the relay is
/// checked with the user, and the seen-versus-kept explanation. The check,
/// the probe and the connection retry live in <see cref="ServerCheck"/>,
/// beyond the renderer; this owns the dialog and the navigation.
/// </summary>
[Route("/server")]
public partial class Server : ComponentBase, IDisposable
{
    private const string PrivacyPage = "https://messenger.example/privacy";
    private const string PrivacyText = "messenger.example/privacy";

    /// <summary>Whether the explanation sheet is open.</summary>
    private bool _isExplaining;

    [Inject]
    private Session Session { get; set; }

    [Inject]
    private ServerCheck Check { get; set; }

    [Inject]
    private INetwork Network { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; }

    /// <summary>What the relay sees, does not see and keeps, the rows the explanation shows.</summary>
    private static IReadOnlyList<(string Icon, string Label, string Detail)> Seen =>
    [
        ("<path d=\"M2.062 12.348a1 1 0 0 1 0-.696 10.75 10.75 0 0 1 19.876 0 1 1 0 0 1 0 .696 10.75 10.75 0 0 1-19.876 0\" /> <circle cx=\"12\" cy=\"12\" r=\"3\" />", Messages.Server.SeesLabel, Messages.Server.Sees),
        ("<path d=\"M10.733 5.076a10.744 10.744 0 0 1 11.205 6.575 1 1 0 0 1 0 .696 10.747 10.747 0 0 1-1.444 2.49\" /> <path d=\"M14.084 14.158a3 3 0 0 1-4.242-4.242\" /> <path d=\"M17.479 17.499a10.75 10.75 0 0 1-15.417-5.151 1 1 0 0 1 0-.696 10.75 10.75 0 0 1 4.446-5.143\" /> <path d=\"m2 2 20 20\" />", Messages.Server.NotSeesLabel, Messages.Server.NotSees),
        ("<path d=\"m22 7-8.991 5.727a2 2 0 0 1-2.009 0L2 7\" /> <rect x=\"2\" y=\"4\" width=\"20\" height=\"16\" rx=\"2\" />", Messages.Server.KeepsLabel, Messages.Server.Keeps),
    ];

    /// <summary>
    /// The number of onboarding steps shown, fewer on the burner path.
    /// </summary>
    private int StepCount => Session.IsBurner ? 2 : 4;

    /// <summary>
    /// The line under the field while a relay is being checked: none until one
    /// is, the reading while it is checked, what answered once it has, the
    /// reason it could not once that is all there is, and a relay being spoken
    /// to while <em>this device</em> cannot reach one saying so, since that is
    /// not the same as the relay having failed.
    /// </summary>
    private string? Note => Check.State switch
    {
        ServerState.Checking => Messages.Server.CheckingNote,
        ServerState.Answers => Check.IsUnsecured ? Messages.Server.Unsecured : Messages.Server.Answers,
        ServerState.Failed => Error,
        ServerState.Offline => Messages.Server.NoInternet,
        _ => null,
    };

    /// <summary>The reason a relay could not be checked, in words.</summary>
    private string? Error => Check.State == ServerState.Failed ? Check.Failure switch
    {
        null => Messages.Server.Malformed,
        RelayFailure.NotARelay => Messages.Server.NotARelay,
        RelayFailure.OtherProtocol => Messages.Server.OtherProtocol,
        _ => Messages.Server.Unreachable,
    } : null;

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        if (Session.Stage != Stage.Onboarding)
        {
            Navigation.NavigateTo("/", replace: true);
            return;
        }

        Check.Changed += OnChanged;
        Check.Start();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Network.WatchAsync(CancellationToken.None);
        }
    }

    private Task CheckAsync() => Check.CheckAsync(CancellationToken.None);

    private void Continue()
    {
        if (Check.Use())
        {
            Navigation.NavigateTo("/address");
        }
    }

    /// <summary>
    /// Redraws on a change the field made itself. Every read of <see cref="ServerCheck.State"/>
    /// and <see cref="ServerCheck.Typed"/> happens during render already, so rendering again
    /// is all there is to do.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <inheritdoc />
    public void Dispose()
    {
        Check.Changed -= OnChanged;
        Check.Stop();
    }
}
