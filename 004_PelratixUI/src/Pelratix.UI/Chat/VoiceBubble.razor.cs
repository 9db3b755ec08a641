using Pelratix.Core.Conversations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Chat;

/// <summary>
/// A voice note in a bubble — a button that plays or pauses it, a waveform drawn from the
/// message's own id, its length, and a dot while an incoming note has not been played.
/// </summary>
public class VoiceBubble : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public required Message Message { get; set; }

    /// <summary>Toggles the clip: starts it from the top, pauses it, or picks it up where it stopped.</summary>
    [Parameter] public EventCallback OnPlay { get; set; }

    [Inject] private Platform.Media.VoicePlayback Playback { get; set; } = null!;

    private const string PlayShape = "<path d=\"M5 5a2 2 0 0 1 3.008-1.728l11.997 6.998a2 2 0 0 1 .003 3.458l-12 7A2 2 0 0 1 5 19z\" />";
    private const string PauseShape = "<rect x=\"14\" y=\"3\" width=\"5\" height=\"18\" rx=\"1\" /> <rect x=\"5\" y=\"3\" width=\"5\" height=\"18\" rx=\"1\" />";

    // How many bars the waveform draws. Their heights are a pure function of the message id,
    // so the note keeps the same shape for its whole life.
    private const int Bars = 24;
    // The heights, 18px at most — the height the wave is drawn at.
    private IReadOnlyList<int> Heights => Glass.Wave.Of(Message.Id, Bars, 18);

    // The outgoing colours invert: the button wears on-accent behind an accent mark.
    private bool IsOutgoing => Message.Direction == Direction.Outgoing;

    /// <summary>
    /// A letter that is not a voice note shows a zero length.
    /// </summary>
    private TimeSpan Duration => Message.Letter is Core.Conversations.VoiceNote voice ? voice.Duration : TimeSpan.Zero;

    // The page carries ONE player, so "this voice plays" is a question of WHICH voice.
    private bool IsCurrent
        => Playback.Current is { } current && current == Message.Id;

    private bool IsPlaying => IsCurrent && Playback.IsPlaying;

    // Where the player stands while this is the current voice, the clip's own length otherwise.
    private string Time => Clock(IsCurrent ? Playback.At : Duration);

    // Incoming notes not yet played carry a dot.
    private bool IsUnplayed => Message is { Direction: Direction.Incoming, IsPlayed: false };

    /// <summary>How long the clip is, as the bubble writes it.</summary>
    public static string Clock(TimeSpan length) => Words.Times.Clock(length);

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        // Without this, the player keeps calling into a bubble that is gone.
        Playback.Changed -= OnPlayback;
    }

    protected override void OnInitialized()
    {
        // This is seeded before subscribing, so the first broadcast is compared against the state
        // at first draw.
        _wasCurrent = IsCurrent;
        // Every voice on the page hears every change to the player; OnPlayback keeps only
        // those that reach this voice.
        Playback.Changed += OnPlayback;
    }

    // Whether this voice was current the last time it was drawn — a change to that answer is what
    // a broadcast has to be heard for. Tracked here because the player does not say what moved,
    // only that something did.
    private bool _wasCurrent;

    // The player's broadcast may arrive off the renderer's thread, so the redraw is invoked back
    // onto it rather than performed where it lands.
    private void OnPlayback()
    {
        var current = IsCurrent;
        // A voice that was not current and still is not skips the redraw. A voice becoming or
        // ceasing to be current redraws, as does the current one on every change. That lets the
        // voice that lost the player turn its pause mark back to play once.
        if (!current && !_wasCurrent) return;
        _wasCurrent = current;
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The label names what the click will do, not what is happening now.
        var action = IsPlaying ? Messages.Dialogue.Pause : Messages.Dialogue.Listen;

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "flex min-w-0 items-center gap-1.5");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "focus-ring grid size-[25px] shrink-0 cursor-pointer place-items-center rounded-full border-0 p-0 transition active:scale-97 "
            + (IsOutgoing ? "bg-on-accent text-accent" : "bg-accent text-on-accent"));
        builder.AddAttribute(5, "aria-label", action);
        builder.AddAttribute(6, "title", action);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPlay));
        builder.OpenComponent<Glass.Icon>(8);
        builder.AddComponentParameter(9, "Shape", IsPlaying ? PauseShape : PlayShape);
        // Only the play triangle is nudged right, for centring; the pause bars need no nudge.
        builder.AddComponentParameter(10, "Class", IsPlaying ? "size-3 fill-current" : "ml-px size-3 fill-current");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<Glass.Wave>(11);
        builder.AddComponentParameter(12, "Heights", Heights);
        // A voice that is not current shows zero progress, so its wave empties once another voice
        // takes the player.
        builder.AddComponentParameter(13, "Progress", (double?)(IsCurrent ? Playback.Progress : 0d));
        builder.AddComponentParameter(14, "Class", "h-[18px] gap-[1.5px]");
        builder.CloseComponent();

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "length shrink-0 text-[11px] tabular-nums phone:text-footnote "
            + (IsOutgoing ? "opacity-80" : "text-label-secondary"));
        builder.AddContent(17, Time);
        builder.CloseElement();

        if (IsUnplayed)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "unplayed size-1.5 shrink-0 rounded-full bg-accent");
            builder.AddAttribute(20, "role", "img");
            builder.AddAttribute(21, "aria-label", Messages.Dialogue.Unplayed);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
