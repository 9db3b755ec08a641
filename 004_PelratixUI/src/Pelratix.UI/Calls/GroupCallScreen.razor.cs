using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Telephony;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Pelratix.UI.Calls;

/// <summary>The full-screen call for a group — one <see cref="GroupCall"/>. It shows the
/// call ringing, the grid of joined legs while it runs, or how it ended.</summary>
public partial class GroupCallScreen : IDisposable
{
    [Parameter, EditorRequired] public required GroupCall Call { get; set; }
    [Parameter] public EventCallback OnDismiss { get; set; }
    [Parameter] public EventCallback OnMinimise { get; set; }
    [Inject] Session? Session { get; set; }
    [Inject] GroupMedia? Media { get; set; }
    [Inject] NavigationManager? Navigation { get; set; }
    [Inject] IJSRuntime? Script { get; set; }

    private Group? _group;
    /// <summary>
    /// Until the names batch arrives, each member is shown by its short address.
    /// </summary>
    private Func<Address, string> _names = static address => address.Short;
    private System.Threading.ITimer? _ticker;
    private string? _attached;

    string Title => _group?.Name ?? string.Empty;

    IReadOnlyList<string> Seeds => [.. _group?.Members.Select(member => member.Symbols) ?? []];

    bool IsVideo => Call is { HasVideo: true, IsOver: false, State: GroupCallState.Joined };

    string Who => $"{_names(Call.Caller)} {Messages.Groups.CallingGroup} · {Counts.Of(_group?.Members.Count ?? 0, Messages.Groups.MemberOne, Messages.Groups.MemberFew, Messages.Groups.MemberMany)}";

    /// <summary>
    /// A running call shows how long it has run. Before that, any joined leg means connecting, and
    /// none means still waiting.
    /// </summary>
    string Status => Call.ConnectedAt is { } connected ? Pelratix.UI.Words.Times.Duration(Session!.Clock.GetUtcNow() - connected)
        : Call.Joined.Count > 0 ? Messages.Calls.Connecting : Messages.Groups.Waiting;

    string Outcome => Call.Duration > TimeSpan.Zero
        ? LetterText.Ending(Call.Ending) + " · " + Pelratix.UI.Words.Times.Duration(Call.Duration)
        : LetterText.Ending(Call.Ending);

    /// <summary>The joined legs, then our own tile — muted and with the camera as our
    /// feed is.</summary>
    IReadOnlyList<GroupCallGrid.Tile> Tiles
    {
        get
        {
            var tiles = Call.Joined.Select(member => new GroupCallGrid.Tile("mesh-" + member.Symbols, member.Symbols, _names(member),
                IsAddress: _names(member).StartsWith('#'), IsSelf: false, IsSpeaking: Media!.Levels.GetValueOrDefault(member) > 0.08)).ToList();
            tiles.Add(new GroupCallGrid.Tile("mesh-local", Session!.Address?.Symbols ?? string.Empty, Messages.Groups.Self,
                IsAddress: false, IsSelf: true, IsSpeaking: false, IsMuted: Media!.IsMuted, Media.IsCameraOn));
            return tiles;
        }
    }

    protected override void OnInitialized()
    {
        Media!.Changed += OnChanged;

        // Nothing fires off the silence between words, and those are longer than a second
        // when people think — so a second clock is what takes the speaking ring away.
        _ticker = Session!.Clock.CreateTimer(_ => OnChanged(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    protected override async Task OnParametersSetAsync()
    {
        // The group is fetched only when the call belongs to another group than the one loaded, so
        // re-renders of the same call don't query the archive. With no archive, Title stays empty.
        if (_group?.Id != Call.Group && Session!.Archive is { } archive)
        {
            _group = await archive.GroupAsync(Call.Group, CancellationToken.None);

            // One batch for every member's name.
            _names = await Session.NamesAsync(_group?.Members ?? [], CancellationToken.None);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Script!.InvokeVoidAsync("pelratix.dismissKeyboard");
        }

        // A leg arriving or leaving is a new tile, and a tile without a picture stays
        // black — so the pictures get attached again whenever the shape changes.
        var shape = $"{Call.Id}:{Call.State}:{IsVideo}:{string.Join(',', Tiles.Select(tile => $"{tile.Id}{tile.HasPicture}"))}:{Media!.IsCameraOn}:{Media.IsOpen}";
        if (shape != _attached)
        {
            _attached = shape;
            // _attached is set before the await, so a render that comes during attaching with the
            // same shape doesn't attach again.
            await Media.AttachAsync();
        }
    }

    /// <summary>
    /// Media changes and the timer fire outside the renderer, so the render is marshalled onto it.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>End this call, then write in the room — the room was on screen where this
    /// one was, so that is where the writing has to go.</summary>
    async Task DeclineAndWriteAsync()
    {
        // The group is read before dismissing, so it is the group of the call that was on screen
        // when the button was pressed.
        var group = Call.Group;
        // The decline starts first and is awaited last, so the room opens without waiting on it.
        var declining = Media!.DeclineAsync();
        await OnDismiss.InvokeAsync();
        Navigation!.NavigateTo($"/group/{group}");
        await declining;
    }

    async Task CallAgainAsync()
    {
        var group = Call.Group;
        var video = Call.HasVideo;
        await OnDismiss.InvokeAsync();
        await Media!.DialAsync(group, video);
    }

    async Task WriteAsync()
    {
        var group = Call.Group;
        await OnDismiss.InvokeAsync();
        Navigation!.NavigateTo($"/group/{group}");
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        // Without unhooking, the media service would keep this screen alive and keep re-rendering
        // it after it has gone.
        Media!.Changed -= OnChanged;
        _ticker?.Dispose();
    }
}
