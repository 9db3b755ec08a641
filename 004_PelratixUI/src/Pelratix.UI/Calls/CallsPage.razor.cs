namespace Pelratix.UI.Calls;

using Pelratix.Client.Sessions;
using Pelratix.Core.Ports;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// The <c>Calls</c> feature's page — opens the card of the call named in the address, or else of
/// the most recent direct call (group calls are passed over). With no call to open it shows an
/// empty state.
/// </summary>
[Route("/calls")]
[Route("/calls/{Symbols}")]
public class CallsPage : ComponentBase
{
    private string? _latest;
    private bool _isRead;

    /// <summary>
    /// The peer of the call to show; <c>null</c> to show the most recent one.
    /// </summary>
    [Parameter]
    public string? Symbols { get; set; }

    [Inject]
    private Session Session { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// A peer named in the address always wins. _latest only matters when none is named.
    /// </summary>
    private string? Shown => Symbols ?? _latest;

    protected override async Task OnInitializedAsync()
    {
        // The archive is read only while the session is Open. Any other stage goes back to the
        // root, and the back button doesn't return here.
        IArchive? archive = Session.Stage == Stage.Open ? Session.Archive : null;
        if (archive is null)
        {
            Navigation.NavigateTo("/", replace: true);
            return;
        }

        var calls = await archive.CallsAsync(100, CancellationToken.None);
        // Only the first 100 calls the archive hands back are searched. If none of them is direct,
        // _latest stays null and the empty state shows.
        _latest = calls.FirstOrDefault(call => call.Group is null)?.Peer.Symbols;
        // Until the calls are read, nothing renders at all, so the empty state never flashes
        // before a call card.
        _isRead = true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        string? first = Shown;
        if (first is not null)
        {
            // A fresh card for each call — opened from the list or by address — so an open disclosure
            // or a survey can't bleed from one to the next.
            __builder.OpenComponent<CallCard>(0);
            __builder.AddComponentParameter(1, nameof(CallCard.Symbols), first);
            __builder.SetKey(first);
            __builder.CloseComponent();
            return;
        }

        if (_isRead)
        {
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "flex h-full w-full flex-col items-center justify-center gap-3 px-6 text-center font-sans text-label");
            __builder.OpenComponent<EmptyOrbit>(4);
            __builder.AddComponentParameter(5, nameof(EmptyOrbit.Seed), Session.Address?.Symbols);
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\r\n        ");
            __builder.OpenElement(7, "h1");
            __builder.AddAttribute(8, "class", "m-0 mt-1 text-empty-title");
            __builder.AddContent(9, Messages.Calls.None);
            __builder.CloseElement();
            __builder.AddMarkupContent(10, "\r\n        ");
            __builder.OpenElement(11, "p");
            __builder.AddAttribute(12, "class", "m-0 text-message text-label-secondary");
            __builder.AddContent(13, Messages.Calls.NoneLead);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
