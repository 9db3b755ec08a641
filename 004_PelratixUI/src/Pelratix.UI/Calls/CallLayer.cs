using Pelratix.Client.Media;
using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Telephony;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelratix.Client.Sessions;
using CallMedia = Pelratix.Client.Media.CallMedia;
using CollectionExtensions = System.Collections.Generic.CollectionExtensions;


namespace Pelratix.UI.Calls;

/// <summary>
/// Renders a call the user hasn't answered or expanded -- the banner ringing, the
/// sheet for a call waiting -- and the mini calls that carry a call already under way.
/// </summary>
public partial class CallLayer : ComponentBase, IDisposable
{
    [Inject] Session Session { get; set; } = null!;
    [Inject] CallMedia Media { get; set; } = null!;
    [Inject] GroupMedia GroupCalls { get; set; } = null!;
    [Inject] CallPresentation Presentation { get; set; } = null!;
    [Inject] NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// One entry per peer, fetched once and kept for the layer's life.
    /// </summary>
    private readonly Dictionary<Address, string> _names = [];
    private ITimer? _ticker;
    /// <summary>
    /// The banner for the ringing meeting, resolved once per meeting id.
    /// </summary>
    private RingingGroup? _ringing;

    Pelratix.Core.Calls.Call? Current => Session.Telephone?.Current;
    Pelratix.Core.Calls.Call? Waiting => Session.Telephone?.Waiting;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Session.Changed -= OnChanged;
        Presentation.Changed -= OnChanged;
        _ticker?.Dispose();
    }

    protected override void OnInitialized()
    {
        Session.Changed += OnChanged;
        Presentation.Changed += OnChanged;

        // Once a second while a call is waiting, so that the sheet's running time keeps moving.
        _ticker = Session.Clock.CreateTimer(
            _ => _ = InvokeAsync(() => { if (Waiting is not null) StateHasChanged(); }),
            state: null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        // Also checked at the start, so a call already ringing when the layer appears takes the
        // screen.
        ExpandWhenAway();
    }

    protected override Task OnParametersSetAsync()
    {
        return NameAsync();
    }

    private string NameOf(Pelratix.Core.Calls.Call call)
    {
        // Until NameAsync has resolved it, the short address is shown.
        return _names.GetValueOrDefault(call.Peer) ?? call.Peer.Short;
    }

    private void OnChanged()
    {
        // Changes may come from other threads. A failure is handed to the renderer so it is not
        // lost in a discarded task.
        _ = InvokeAsync(async () =>
        {
            try
            {
                // Expanded before the redraw, so an away user never sees the banner first.
                ExpandWhenAway();
                await NameAsync();
                StateHasChanged();
            }
            catch (Exception x)
            {
                await DispatchExceptionAsync(x);
            }
        });
    }

    /// <summary>
    /// A call or meeting that just formed while the user is <see cref="Session.IsAway"/>
    /// takes the screen rather than waiting in the banner where nobody sees it.
    /// </summary>
    private void ExpandWhenAway()
    {
        if (!Session.IsAway)
            return;

        if (Current is { State: CallState.Ringing } call)
            Presentation.Expand(call);

        if (Session.Conference?.Current is { State: GroupCallState.Ringing } meeting)
            Presentation.Expand(meeting);
    }

    /// <summary>
    /// Resolves the name of each call's peer, once, and refetches it only when that
    /// peer changes, so the banner shows the contact's title rather than the raw Address.
    /// For a meeting that rings, the group is resolved too: its name, its members'
    /// seeds and a line naming the caller and the group's size.
    /// </summary>
    private async Task NameAsync()
    {
        // With no archive nothing is named, and short addresses are shown.
        if (Session.Archive is not { } archive)
            return;

        foreach (var call in new[] { Current, Waiting }.OfType<Pelratix.Core.Calls.Call>()
                                                       .Where(call => !_names.ContainsKey(call.Peer)))
        {
            var contact = await archive.ContactAsync(call.Peer, CancellationToken.None);

            // A peer with no contact stores its short address, so it is not looked up again.
            _names[call.Peer] = contact?.Title ?? call.Peer.Short;
        }

        if (Session.Conference?.Current is { State: GroupCallState.Ringing } meeting
            && _ringing?.Id != meeting.Id
            && await archive.GroupAsync(meeting.Group, CancellationToken.None) is { } group)
        {
            var names = await Session.NamesAsync([meeting.Caller], CancellationToken.None);

            // One of three forms is chosen by the member count.
            var size = Counts.Of(group.Members.Count,
                Messages.Groups.MemberOne, Messages.Groups.MemberFew, Messages.Groups.MemberMany);

            _ringing = new(
                Id:     meeting.Id,
                Title:  group.Name,
                Seeds:  [..group.Members.Select(member => member.Symbols)],
                Who:    $"{names(meeting.Caller)} {Messages.Groups.CallingGroup} · {size}");
        }
    }

    /// <summary>
    /// Accepts the call, expanding it first so that its answer lands on a screen the
    /// person can see.
    /// </summary>
    private Task AcceptAsync(Pelratix.Core.Calls.Call call, bool withCamera)
    {
        // Expanded before accepting, as the summary says.
        Presentation.Expand(call);

        return Media.AcceptAsync(withCamera);
    }

    private Task AcceptAsync(GroupCall call, bool withCamera)
    {
        Presentation.Expand(call);

        return GroupCalls.AcceptAsync(withCamera);
    }

    /// <summary>
    /// Declines the call that's waiting and opens the conversation with the person who
    /// called, so that writing to the caller is found already underway.
    /// </summary>
    private async Task DeclineAndWriteAsync()
    {
        if (Waiting is not { } waiting)
            return;

        // The decline starts before minimising and navigating and is awaited last, so the
        // navigation does not wait on it.
        var declined = Media.DeclineWaitingAsync();

        // The current call is minimised so that its screen doesn't sit on top of the
        // conversation this was pressed to reach.
        if (Current is { } shown)
            Presentation.Minimise(shown);

        Navigation.NavigateTo($"/chat/{waiting.Peer.Symbols}");

        await declined;
    }

    /// <summary>
    /// Renders the current call as a banner or minimised, the sheet for a call waiting
    /// behind it, and a meeting either ringing in the banner or minimised.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Current is { } call)
        {
            // A call shown in neither way, expanded, draws nothing here. The waiting sheet is
            // still drawn.
            switch (Presentation.ViewOf(call))
            {
                case CallShown.Banner:
                    __builder.OpenComponent<IncomingCall>(0);
                    __builder.AddComponentParameter(1, "Title", NameOf(call));
                    __builder.AddComponentParameter(2, "Seed", call.Peer.Symbols);
                    __builder.AddComponentParameter(3, "IsVideo", call.HasVideo);
                    __builder.AddComponentParameter(4, "OnDecline", EventCallback.Factory.Create(this, Media.DeclineAsync));
                    __builder.AddComponentParameter(5, "OnAccept", EventCallback.Factory.Create(this, () => AcceptAsync(call, true)));
                    __builder.AddComponentParameter(6, "OnAcceptVoice", EventCallback.Factory.Create(this, () => AcceptAsync(call, false)));
                    __builder.AddComponentParameter(7, "OnExpand", EventCallback.Factory.Create(this, () => Presentation.Expand(call)));
                    // Keyed by call id, so a new call gets a new component rather than a reused
                    // one.
                    __builder.SetKey(call.Id);
                    __builder.CloseComponent();
                    break;

                /* Minimised: the strip that carries the call. */
                case CallShown.Minimised:
                    __builder.OpenComponent<MinimisedCall>(8);
                    __builder.AddComponentParameter(9, "Call", call);
                    __builder.SetKey(call.Id);
                    __builder.CloseComponent();
                    break;
            }

            /* The sheet for a call waiting behind this one, rendered open or closed. */
            __builder.OpenComponent<WaitingSheet>(10);
            __builder.AddComponentParameter(11, "IsOpen", Waiting is not null);
            // Empty while nothing waits. The sheet is drawn closed.
            __builder.AddComponentParameter(12, "Caller", Waiting is { } queued ? NameOf(queued) : string.Empty);
            __builder.AddComponentParameter(13, "Seed", Waiting?.Peer.Symbols);
            __builder.AddComponentParameter(14, "Current", NameOf(call));
            // Worked out at each render. The ticker redraws every second while a call waits.
            __builder.AddComponentParameter(15, "Time", CallText.Progress(call, Session.Clock.GetUtcNow()));
            __builder.AddComponentParameter(16, "OnTake", EventCallback.Factory.Create(this, Media.TakeWaitingAsync));
            __builder.AddComponentParameter(17, "OnDecline", EventCallback.Factory.Create(this, Media.DeclineWaitingAsync));
            __builder.AddComponentParameter(18, "OnDeclineAndWrite", EventCallback.Factory.Create(this, DeclineAndWriteAsync));
            __builder.CloseComponent();
        }

        /* A meeting ringing in the banner, once its group has been resolved; with no
           room left it can't be accepted. */
        if (Session.Conference?.Current is { } ringing
            && Presentation.ViewOf(ringing) == CallShown.Banner
            && _ringing?.Id == ringing.Id)
        {
            __builder.OpenComponent<IncomingCall>(19);
            __builder.AddComponentParameter(20, "Title", _ringing.Title);
            __builder.AddComponentParameter(21, "Seeds", _ringing.Seeds);
            __builder.AddComponentParameter(22, "Lead", _ringing.Who);
            __builder.AddComponentParameter(23, "IsVideo", ringing.HasVideo);
            __builder.AddComponentParameter(24, "CanAccept", ringing.HasRoom);
            __builder.AddComponentParameter(25, "OnDecline", EventCallback.Factory.Create(this, GroupCalls.DeclineAsync));
            __builder.AddComponentParameter(26, "OnAccept", EventCallback.Factory.Create(this, () => AcceptAsync(ringing, true)));
            __builder.AddComponentParameter(27, "OnAcceptVoice", EventCallback.Factory.Create(this, () => AcceptAsync(ringing, false)));
            __builder.AddComponentParameter(28, "OnExpand", EventCallback.Factory.Create(this, () => Presentation.Expand(ringing)));
            __builder.SetKey(ringing.Id);
            __builder.CloseComponent();
        }

        /* A meeting that's minimised. */
        if (Session.Conference?.Current is { } meeting
            && Presentation.ViewOf(meeting) == CallShown.Minimised)
        {
            __builder.OpenComponent<MinimisedGroupCall>(29);
            __builder.AddComponentParameter(30, "Call", meeting);
            __builder.SetKey(meeting.Id);
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// The banner's title, seeds and caption for a ringing meeting. A record rather
    /// than separate fields, so they are always seen together or not at all.
    /// </summary>
    private sealed record RingingGroup(
        Guid Id,
        string Title,
        IReadOnlyList<string> Seeds,
        string Who);
}
