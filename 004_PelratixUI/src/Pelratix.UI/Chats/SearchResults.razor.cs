using Pelratix.UI.Design;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Chats;

/// <summary>
/// What a query turned up, as rows the list is already drawing.
/// </summary>
public partial class SearchResults : ComponentBase, IDisposable
{
    /// <summary>The row a chat is open on.</summary>
    [Parameter]
    public string? Selected { get; set; }

    [Inject] private Inbox Inbox { get; set; } = default!;

    /// <summary>
    /// Unsubscribes so Inbox stops calling this component after disposal.
    /// </summary>
    public void Dispose() => Inbox.Changed -= OnChanged;

    protected override void OnInitialized() => Inbox.Changed += OnChanged;

    /// <summary>
    /// A list that is already a collection is used as is; others are copied once.
    /// </summary>
    private static ICollection<ChatLine> Rows(IReadOnlyList<ChatLine> lines)
        => lines as ICollection<ChatLine> ?? [.. lines];

    /// <summary>
    /// Changed may fire off the renderer's thread, so the redraw is handed to InvokeAsync.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);
}
