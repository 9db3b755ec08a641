/*
 * Shows a sent picture as a button that keeps a box of the picture's shape while it loads. For
 * each new message it works out an aspect ratio from the stored picture size, falling back to a
 * 4:5 guess, and then fetches the URL. Once the image loads, the box follows the image itself. If
 * loading fails, a broken-image icon is shown in the guessed shape. Clicking raises OnClick.
 */
namespace Pelratix.UI.Chat;

using Pelratix.UI.Design;
using Pelratix.UI.Platform.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// One sent picture,  at its real shape.
/// </summary>
public class PhotoCard : ComponentBase {
    private const string Guess = "4 / 5";
    private string? _url;
    /// <summary>
    /// Id of the message whose URL was last fetched.
    /// </summary>
    private Guid _drawn;
    private bool _isBroken;

    /// <summary>
    /// The picture.
    /// </summary>
    [Parameter, EditorRequired]
    public required Core.Conversations.Message Message { get; set; }

    /// <summary>
    /// Open it.
    /// </summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>
    /// The shape it is drawn into.
    /// </summary>
    private string Ratio { get; set; } = Guess;

    [Inject] private Photos Photos { get; set; } = null!;

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync() {
        // For the same message there is nothing to redo once its URL is known. A null URL is
        // fetched again on the next parameter set.
        if (_drawn == Message.Id && _url is not null) {
            return;
        }

        _drawn = Message.Id;
        _isBroken = false;

        Core.Conversations.PictureSize? size = Message.Letter is Core.Conversations.Attachment attachment
            ? Core.Conversations.PictureSize.Of(attachment.Content)
            : null;
        // A 1200 by 900 picture gives "1200 / 900". With no size, or a message that is not an
        // attachment, the guess is used.
        Ratio = size is { } shape ? $"{shape.Width} / {shape.Height}" : Guess;
        // Ratio is set before this await, so the box already has its shape while the URL is
        // fetched.
        _url = await Photos.UrlOfAsync(Message);
    }

    /// <summary>
    /// The picture arrived,  so keep its shape rather than the guess.
    /// </summary>
    private void OnLoaded() => Ratio = "auto";

    /// <summary>
    /// It would not open.
    /// </summary>
    private void OnFailed() {
        _isBroken = true;
        Ratio = Guess;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "class", "picture");
        __builder.AddAttribute(3, "style", "aspect-ratio:" + Ratio);
        __builder.AddAttribute(4, "aria-label", Messages.Chats.Photo);
        __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        // A failed load wins over a known URL. With neither, the button renders empty at the
        // reserved ratio.
        if (_isBroken)
        {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "broken");
            __builder.OpenComponent<Icon>(10);
            __builder.AddComponentParameter(11, "Glyph", Glyph.Image);
            __builder.AddComponentParameter(12, "Size", 32);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else if (_url is not null)
        {
            __builder.OpenElement(13, "img");
            __builder.AddAttribute(14, "src", _url);
            __builder.AddAttribute(15, "alt", "");
            __builder.AddAttribute(16, "draggable", "false");
            __builder.AddAttribute(17, "onload", EventCallback.Factory.Create<ProgressEventArgs>(this, OnLoaded));
            __builder.AddAttribute(18, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OnFailed));
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
