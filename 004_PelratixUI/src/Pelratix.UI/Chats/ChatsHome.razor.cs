using Pelratix.Client.Sessions;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Chats;

/// <summary>Sidebar melt on tablet: no current chat, shell empty-pane content.</summary>
[Route("/chats")]
public partial class ChatsHome : IDisposable
{
    [Inject] private Session Session { get; set; } = default!;
    [Inject] private Inbox Inbox { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    public void Dispose() => Inbox.Changed -= OnChanged;

    protected override void OnInitialized()
    {
        // Not signed in yet: back to the start screen.
        if (Session.Stage != Stage.Open)
        {
            Navigation.NavigateTo("/", replace: true);
            return;
        }
        Inbox.Changed += OnChanged;
    }

    // Lines arrived after first paint.
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);
}
