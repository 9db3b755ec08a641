using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Calls;

/// <summary>
/// The list pane of the calls: the recent calls, newest first, each opening its card. A placeholder until the
/// screens' issue writes the list; <see cref="Of"/> is the row a call makes, which the card uses as well.
/// </summary>
public class CallList : ComponentBase, IDisposable
{
    private IReadOnlyList<CallLine> _lines = [];
    private int _revision = -1;

    /// <summary>The key of the row whose card is open.</summary>
    [Parameter] public string? Selected { get; set; }

    [Inject] private Session Session { get; set; } = default!;

    /// <summary>The row of one call: whom it was with, how it went, and when.</summary>
    public static CallLine Of(Message call, Contact? contact, DateTimeOffset now)
    {
        bool hasVideo = call.Letter is CallRecord { HasVideo: true };
        return new CallLine(
            call.Id,
            call.Group?.ToString() ?? call.Peer.Symbols,
            contact?.Title ?? call.Peer.Short,
            string.IsNullOrWhiteSpace(contact?.Name),
            [call.Peer.Symbols],
            call.Group is not null,
            LetterText.Preview(call),
            hasVideo ? Icon.Video : Icon.Phone,
            call.Direction == Direction.Incoming && call.Letter is CallRecord { Ending: CallEnding.Missed },
            hasVideo,
            Times.Short(call.At, now));
    }

    public void Dispose() => Session.Changed -= OnChanged;

    protected override async Task OnInitializedAsync()
    {
        Session.Changed += OnChanged;
        await LoadAsync();
    }

    private void OnChanged() => _ = InvokeAsync(LoadAsync);

    private async Task LoadAsync()
    {
        if (Session.Archive is not { } archive || _revision == Session.Revision) return;
        _revision = Session.Revision;
        var calls = await archive.CallsAsync(100, CancellationToken.None);
        var names = await Session.NamesAsync(calls.Select(call => call.Peer).Distinct(), CancellationToken.None);
        var now = Session.Clock.GetUtcNow();
        _lines = [.. calls.Select(call => Of(call, null, now) with { Title = names(call.Peer) })];
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "flex min-h-0 flex-1 flex-col overflow-y-auto px-2");
        builder.AddAttribute(2, "aria-label", Messages.Calls.Title);
        foreach (CallLine line in _lines)
        {
            builder.OpenComponent<ChatRow>(3);
            builder.AddComponentParameter(4, nameof(ChatRow.Href), "/calls/" + Uri.EscapeDataString(line.Key));
            builder.AddComponentParameter(5, nameof(ChatRow.Title), line.Title);
            builder.AddComponentParameter(6, nameof(ChatRow.IsAddress), line.IsAddress);
            builder.AddComponentParameter(7, nameof(ChatRow.Preview), line.Text);
            builder.AddComponentParameter(8, nameof(ChatRow.PreviewShape), line.Shape);
            builder.AddComponentParameter(9, nameof(ChatRow.Tone), line.IsMissed ? RowTone.Alarm : RowTone.Default);
            builder.AddComponentParameter(10, nameof(ChatRow.Time), line.Time);
            builder.AddComponentParameter(11, nameof(ChatRow.IsSelected), line.Key == Selected);
            builder.AddComponentParameter(12, nameof(ChatRow.Avatar), (RenderFragment)(avatar =>
            {
                avatar.OpenComponent<Moon>(13);
                avatar.AddComponentParameter(14, nameof(Moon.Seed), line.Seeds[0]);
                avatar.AddComponentParameter(15, nameof(Moon.Size), 40);
                avatar.CloseComponent();
            }));
            builder.SetKey(line.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
