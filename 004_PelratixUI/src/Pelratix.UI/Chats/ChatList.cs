using Pelratix.UI.Design;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Chats;

/// <summary>
/// The list pane of the chats: one row for each conversation, the open one marked. A placeholder until the
/// screens' issue writes the list with its search, banners and row menu; it holds the inbox open while shown.
/// </summary>
public class ChatList : ComponentBase, IDisposable
{
    /// <summary>The key of the row a chat is open on.</summary>
    [Parameter] public string? Selected { get; set; }

    [Inject] private Inbox Inbox { get; set; } = default!;

    public void Dispose()
    {
        Inbox.Changed -= OnChanged;
        Inbox.Close();
    }

    protected override async Task OnInitializedAsync()
    {
        Inbox.Changed += OnChanged;
        await Inbox.OpenAsync(CancellationToken.None);
    }

    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "flex min-h-0 flex-1 flex-col overflow-y-auto px-2");
        builder.AddAttribute(2, "aria-label", Messages.Chats.Title);
        foreach (ChatLine line in Inbox.Lines ?? [])
        {
            builder.OpenComponent<ConversationRow>(3);
            builder.AddComponentParameter(4, nameof(ConversationRow.Line), line);
            builder.AddComponentParameter(5, nameof(ConversationRow.IsSelected), line.Key == Selected);
            builder.SetKey(line.Key);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
