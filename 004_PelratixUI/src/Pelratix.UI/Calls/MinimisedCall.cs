/*
 * Renders a minimised one-to-one call: without video only a hidden audio element, with video a
 * card whose full-size button restores the call and whose bottom row toggles the microphone or
 * hangs up. It subscribes to Media.Changed when initialised and unsubscribes on disposal,
 * re-rendering on each change. After every render it builds a key from the call and media state
 * and calls Media.AttachAsync only when that key differs from the last one, so renders that change
 * nothing relevant do not attach the media again.
 */
using Pelratix.Client.Media;
using Pelratix.Core.Calls;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Calls;

/// <summary>
/// A one-to-one call kept minimised. A video call shows as a small card over the page with the
/// peer's identicon behind their camera, a microphone toggle and a red hang-up button; a voice
/// call keeps only a hidden audio element for its sound.
/// </summary>
public class MinimisedCall : ComponentBase, IDisposable
{
    private const string Card = "fixed top-[calc(130px+var(--safe-top))] right-[calc(16px+var(--safe-end))] z-25 h-56 w-[150px] overflow-hidden rounded-[18px] bg-(--a-water-bg-elevated) shadow-[inset_0_0_0_1px_var(--g-edge),var(--g-shadow-panel)]";

    private const string MutedShape = "<path d=\"M12 19v3\" /> <path d=\"M15 9.34V5a3 3 0 0 0-5.68-1.33\" /> <path d=\"M16.95 16.95A7 7 0 0 1 5 12v-2\" /> <path d=\"M18.89 13.23A7 7 0 0 0 19 12v-2\" /> <path d=\"m2 2 20 20\" /> <path d=\"M9 9v3a3 3 0 0 0 5.12 2.12\" />";

    private const string MicrophoneShape = "<path d=\"M12 19v3\" /> <path d=\"M19 10v2a7 7 0 0 1-14 0v-2\" /> <rect x=\"9\" y=\"2\" width=\"6\" height=\"13\" rx=\"3\" />";

    private const string HangUpShape = "<path d=\"M10.1 13.9a14 14 0 0 0 3.732 2.668 1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2 18 18 0 0 1-12.728-5.272\" /> <path d=\"M22 2 2 22\" /> <path d=\"M4.76 13.582A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 .244.473\" />";

    /// <summary>
    /// The key from the last render that triggered AttachAsync; null until the first render.
    /// </summary>
    private string? _attached;

    [Parameter, EditorRequired]
    public required Call Call { get; set; }

    [Inject] private CallMedia Media { get; set; } = null!;
    [Inject] private CallPresentation Presentation { get; set; } = null!;

    /// <summary>
    /// Unsubscribing keeps the injected media service from calling back into this component once it
    /// has been removed.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Media.Changed -= OnChanged;
    }

    protected override void OnInitialized() =>
        Media.Changed += OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both branches render an element with id remote-media: the audio element here, the video
        // element inside the card otherwise.
        if (!Call.HasVideo)
        {
            builder.AddMarkupContent(0, "<audio id=\"remote-media\" autoplay></audio>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", Card);
        builder.AddAttribute(3, "role", "group");
        builder.AddAttribute(4, "aria-label", Messages.Calls.ReturnToCall);
        // Rendered as a bare attribute with no value.
        builder.AddAttribute(5, "data-pip");

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "focus-ring absolute inset-0 grid cursor-pointer place-items-center border-0 bg-transparent p-0");
        builder.AddAttribute(9, "aria-label", Messages.Calls.ReturnToCall);
        // The button covers the whole card; the control row is rendered after it, so it sits above
        // the button and takes its own clicks.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Presentation.Restore()));
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "relative");
        builder.OpenComponent<Moon>(13);
        builder.AddComponentParameter(14, "Seed", Call.Peer.Symbols);
        builder.AddComponentParameter(15, "Size", 64);
        builder.AddComponentParameter(16, "IsBare", true);
        builder.CloseComponent();
        builder.CloseElement();
        // The video fills the card and is layered over the identicon.
        builder.AddMarkupContent(17, "<video id=\"remote-media\" class=\"absolute inset-0 size-full object-cover\" autoplay playsinline></video>");
        builder.CloseElement();

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "absolute inset-x-0 bottom-3 flex justify-center gap-3.5");

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        // The background, aria-pressed and icon shape all follow Media.IsMuted, so each Changed
        // event re-renders them together.
        builder.AddAttribute(22, "class", "focus-ring grid size-11 cursor-pointer place-items-center rounded-full border-0 p-0 transition active:scale-95 "
            + (Media.IsMuted ? "bg-white text-black" : "bg-white/16 text-white [-webkit-backdrop-filter:blur(17px)] [backdrop-filter:blur(17px)]"));
        builder.AddAttribute(23, "aria-label", Messages.Calls.Microphone);
        builder.AddAttribute(24, "aria-pressed", Media.IsMuted ? "true" : "false");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Media.ToggleMuteAsync));
        builder.OpenComponent<Icon>(26);
        builder.AddComponentParameter(27, "Shape", Media.IsMuted ? MutedShape : MicrophoneShape);
        builder.AddComponentParameter(28, "Class", "size-5");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "focus-ring grid size-11 cursor-pointer place-items-center rounded-full border-0 bg-danger p-0 text-white transition active:scale-95");
        builder.AddAttribute(32, "aria-label", Messages.Calls.End);
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Media.HangUpAsync));
        builder.OpenComponent<Icon>(34);
        builder.AddComponentParameter(35, "Shape", HangUpShape);
        builder.AddComponentParameter(36, "Class", "size-5");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Toggling the microphone changes none of these parts, so the key stays the same and no
        // reattach happens; turning the camera on changes its part from False to True and triggers
        // one.
        var repaint = $"{Call.Id}:{Call.State}:{Media.IsCameraOn}:{Media.IsOpen}";
        if (repaint == _attached)
            return Task.CompletedTask;

        _attached = repaint;
        // Blazor awaits the returned task, so attaching finishes as part of this render cycle.
        return Media.AttachAsync();
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so the re-render is dispatched
    /// through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
}
