/*
 * Builds and shows the recent-calls pane. LoadAsync reads the archive's calls, resolves peer and
 * group names and turns each call into a CallLine through Of, replacing its title. BuildRenderTree
 * then draws those lines as ChatRow links. Each Session.Changed starts a reload, but the archive
 * is read again only when the revision or either call's end time has moved since the last read. Of
 * is static and takes the contact and the time as arguments, so another screen can build the same
 * row.
 */
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.UI.Glass;
using Pelratix.UI.Layout;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Calls;

/// <summary>
/// The list pane of the calls: the switch back to the chats and the recent calls, newest first, each opening its
/// card (a group call its group); <see cref="Of"/> is the row a call makes, which the card uses as well.
/// </summary>
public class CallList : ComponentBase, IDisposable
{
    /// <summary>
    /// Null until the first load. The render treats null as nothing to show and an empty list as
    /// the no-calls message.
    /// </summary>
    private IReadOnlyList<CallLine>? _lines;
    // The revision read, and when the last calls ended: a call that ends is written without a new revision.
    private (int, DateTimeOffset?, DateTimeOffset?) _seen = (-1, null, null);

    /// <summary>The key of the row whose card is open.</summary>
    [Parameter] public string? Selected { get; set; }

    [Inject] private Session Session { get; set; } = default!;

    /// <summary>The row of one call: whom it was with, how it went, and when.</summary>
    public static CallLine Of(Message call, Contact? contact, DateTimeOffset now)
    {
        // Only a CallRecord letter with HasVideo set counts as video; any other letter gets the
        // phone icon.
        bool hasVideo = call.Letter is CallRecord { HasVideo: true };
        // The key is the group id as text for a group call and the peer's symbols otherwise; the
        // list uses it for the link and to match Selected. With a null contact the title falls
        // back to the peer's short form and the name check is true. A call is flagged missed only
        // when it is incoming and its ending is Missed, so an outgoing call recorded as Missed is
        // not flagged.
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

    /// <summary>
    /// Detaches from the session's event, which would otherwise keep calling OnChanged on a
    /// disposed component.
    /// </summary>
    public void Dispose() => Session.Changed -= OnChanged;

    protected override async Task OnInitializedAsync()
    {
        Session.Changed += OnChanged;
        await LoadAsync();
    }

    /// <summary>
    /// Session events may arrive off the renderer's context; InvokeAsync moves the reload onto it,
    /// and the returned task is discarded.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(LoadAsync);

    private async Task LoadAsync()
    {
        var seen = (Session.Revision, Session.Telephone?.Current?.EndedAt, Session.Conference?.Current?.EndedAt);
        // With no archive yet, _seen is left unchanged, so the next change tries again even if the
        // triple is the same.
        if (Session.Archive is not { } archive || _seen == seen) return;
        // Recorded before the awaits, so a change arriving mid-load with the same triple does not
        // start a second read.
        _seen = seen;
        var calls = await archive.CallsAsync(100, CancellationToken.None);
        var names = await Session.NamesAsync(calls.Select(call => call.Peer).Distinct(), CancellationToken.None);
        var now = Session.Clock.GetUtcNow();
        // A group call is titled by its group, not by whoever called.
        var groups = new Dictionary<Guid, string>();
        // Each distinct group is read once; a group the archive does not return titles its rows
        // with an empty string.
        foreach (var id in calls.Select(call => call.Group).OfType<Guid>().Distinct())
            groups[id] = (await archive.GroupAsync(id, CancellationToken.None))?.Name ?? string.Empty;
        // Of gets no contact here, so only the title is replaced; the other values keep their
        // no-contact fallbacks.
        _lines = [.. calls.Select(call => Of(call, null, now) with { Title = call.Group is { } group ? groups[group] : names(call.Peer) })];
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex min-h-0 flex-1 flex-col");
        builder.OpenComponent<Design.TopBar>(2);
        builder.AddComponentParameter(3, nameof(Design.TopBar.ChildContent), (RenderFragment)(bar =>
        {
            bar.OpenElement(0, "h1");
            bar.AddAttribute(1, "class", "m-0 truncate px-4 pt-3 pb-2 text-[22px]/7 font-semibold text-label");
            bar.AddContent(2, Messages.Calls.Title);
            bar.CloseElement();
        }));
        builder.CloseComponent();
        builder.OpenComponent<PlaceSwitch>(5);
        builder.AddComponentParameter(6, nameof(PlaceSwitch.IsCalls), true);
        builder.CloseComponent();

        builder.OpenElement(7, "nav");
        builder.AddAttribute(8, "class", "flex min-h-0 flex-1 flex-col overflow-y-auto px-2");
        builder.AddAttribute(9, "aria-label", Messages.Calls.Title);
        if (_lines is { Count: 0 })
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "flex flex-col items-center gap-2 px-6 pt-10 text-center");
            builder.OpenElement(12, "h2");
            builder.AddAttribute(13, "class", "m-0 text-empty-title");
            builder.AddContent(14, Messages.Calls.None);
            builder.CloseElement();
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "m-0 text-body text-label-secondary");
            builder.AddContent(17, Messages.Calls.NoneLead);
            builder.CloseElement();
            builder.CloseElement();
        }
        foreach (CallLine line in _lines ?? [])
        {
            builder.OpenComponent<ChatRow>(18);
            // Group calls link to the group and others to the call's card; the key is escaped
            // because it becomes a single path segment.
            builder.AddComponentParameter(19, nameof(ChatRow.Href), (line.IsGroup ? "/group/" : "/calls/") + Uri.EscapeDataString(line.Key));
            builder.AddComponentParameter(20, nameof(ChatRow.Title), line.Title);
            builder.AddComponentParameter(21, nameof(ChatRow.IsAddress), line.IsAddress);
            builder.AddComponentParameter(22, nameof(ChatRow.Preview), line.Text);
            builder.AddComponentParameter(23, nameof(ChatRow.PreviewShape), line.Shape);
            builder.AddComponentParameter(24, nameof(ChatRow.Tone), line.IsMissed ? RowTone.Alarm : RowTone.Default);
            builder.AddComponentParameter(25, nameof(ChatRow.Time), line.Time);
            builder.AddComponentParameter(26, nameof(ChatRow.IsSelected), line.Key == Selected);
            builder.AddComponentParameter(27, nameof(ChatRow.Avatar), (RenderFragment)(avatar =>
            {
                avatar.OpenComponent<Moon>(28);
                avatar.AddComponentParameter(29, nameof(Moon.Seed), line.Seeds[0]);
                avatar.AddComponentParameter(30, nameof(Moon.Size), 40);
                avatar.CloseComponent();
            }));
            // Keyed by message id, so rows keep their component state when newer calls push them
            // down.
            builder.SetKey(line.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
