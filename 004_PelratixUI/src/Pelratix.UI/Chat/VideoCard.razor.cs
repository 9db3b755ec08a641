/*
 * Renders a video message as a button that shows the clip's first frame, a centred play mark and
 * an empty slot for its length. The media URL is fetched in OnParametersSetAsync; until it
 * arrives, only the button shell and the play mark are drawn. The button keeps the guessed aspect
 * ratio until the video element reports its metadata. OnLoaded then switches the ratio to auto, so
 * the frame sets the card's height. A click is handed straight to the caller's OnClick.
 */
using Pelratix.Core.Conversations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Chat;

/// <summary>
/// A video in a bubble — its first frame behind a play mark, the length beside it, and a guessed
/// shape until the video's own proportions are known.
/// </summary>
public class VideoCard : ComponentBase
{
    [Parameter, EditorRequired] public required Message Message { get; set; }
    [Parameter] public EventCallback OnClick { get; set; }
    [Inject] private Platform.Media.Photos Photos { get; set; } = null!;

    private string? _url;
    private Guid _drawn;

    // The shape the card holds until the video's metadata arrives; after that the frame's own
    // proportions lead. The length is written into its slot from outside the render tree, and
    // the slot stays hidden while it is empty.
    private const string Guess = "4 / 5";
    private string _ratio = Guess;

    private const string PlayShape = "<path d=\"M5 5a2 2 0 0 1 3.008-1.728l11.997 6.998a2 2 0 0 1 .003 3.458l-12 7A2 2 0 0 1 5 19z\" />";

    protected override async Task OnParametersSetAsync()
    {
        // Skips the fetch when the same message already has a URL. A null URL means the next
        // parameter set tries the fetch again.
        if (_drawn == Message.Id && _url is not null) return;
        _drawn = Message.Id;
        _url = await Photos.UrlOfAsync(Message);
    }

    /// <summary>
    /// The callback is created with this component as receiver, so Blazor re-renders after it runs
    /// and the new ratio reaches the style attribute.
    /// </summary>
    private void OnLoaded() => _ratio = "auto";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "focus-ring relative block min-h-16 w-[min(224px,60vw)] cursor-pointer overflow-hidden rounded-[11px] border-0 bg-fill-tertiary p-0");
        builder.AddAttribute(3, "style", $"aspect-ratio:{_ratio}");
        builder.AddAttribute(4, "aria-label", Messages.Dialogue.PlayVideo);
        builder.AddAttribute(5, "title", Messages.Dialogue.PlayVideo);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        builder.AddAttribute(7, "data-video-card");

        if (_url is not null)
        {
            builder.OpenElement(8, "video");
            builder.AddAttribute(9, "class", "pointer-events-none block h-auto max-h-[280px] w-full object-cover");
            // The media fragment asks the browser to start just past zero. With metadata
            // preloading, the browser then paints the opening frame rather than an empty box.
            builder.AddAttribute(10, "src", $"{_url}#t=0.001");
            builder.AddAttribute(11, "preload", "metadata");
            // The video is only a still: it is muted, out of the tab order and hidden from screen
            // readers, because the outer button carries the label.
            builder.AddAttribute(12, "muted");
            builder.AddAttribute(13, "playsinline");
            builder.AddAttribute(14, "disablepictureinpicture");
            builder.AddAttribute(15, "tabindex", "-1");
            builder.AddAttribute(16, "aria-hidden", "true");
            builder.AddAttribute(17, "onloadedmetadata", EventCallback.Factory.Create<EventArgs>(this, OnLoaded));
            builder.CloseElement();
        }

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "absolute top-1/2 left-1/2 grid size-[46px] -translate-1/2 place-items-center rounded-full bg-black/45 text-white backdrop-blur-md");
        builder.AddAttribute(20, "aria-hidden", "true");
        builder.OpenComponent<Glass.Icon>(21);
        builder.AddComponentParameter(22, "Shape", PlayShape);
        builder.AddComponentParameter(23, "Class", "ml-0.5 size-5 fill-current");
        builder.AddComponentParameter(24, "Stroke", 0d);
        builder.CloseComponent();
        builder.CloseElement();

        // This is added as fixed markup, so each re-render compares it equal and leaves any text
        // placed in it from outside untouched.
        builder.AddMarkupContent(25, "<span class=\"absolute bottom-2 left-2 rounded-full bg-black/45 px-1.5 py-px text-subheadline text-white tabular-nums empty:hidden backdrop-blur-md\" aria-hidden=\"true\" data-duration></span>");

        builder.CloseElement();
    }
}
