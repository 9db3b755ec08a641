using Pelratix.Core.Conversations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Chat;

/// <summary>
/// Renders a <see cref="Sticker"/> as nothing but the picture — no card, no caption,
/// because a sticker is the whole point of the message.
/// </summary>
public class StickerCard : ComponentBase
{
    [Parameter, EditorRequired] public required Message Message { get; set; }
    [Inject] private Platform.Media.Photos Photos { get; set; } = null!;

    private string? _url;
    private Guid _drawn;

    // The spoken name the sticker hangs under, so a reader who cannot see the art still knows
    // what was sent.
    private string Label => Message.Letter is Pelratix.Core.Conversations.Sticker { Emoji.Length: > 0 } sticker
        ? $"{Messages.Chats.Sticker} {sticker.Emoji}"
        : Messages.Chats.Sticker;

    protected override async Task OnParametersSetAsync()
    {
        // One picture per message, however often it re-renders — rebuilding it flashes the
        // placeholder in where the sticker already stood.
        if (_drawn == Message.Id && _url is not null) return;
        _drawn = Message.Id;
        // _url is still null if this returns none, so the next parameter set asks again.
        _url = await Photos.UrlOfAsync(Message);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sticker");
        builder.AddAttribute(2, "role", "img");
        builder.AddAttribute(3, "aria-label", Label);
        if (_url is not null)
        {
            builder.OpenElement(4, "img");
            builder.AddAttribute(5, "src", _url);
            // A bare alt keeps the picture silent to screen readers, because the span's aria-label
            // already names the sticker.
            builder.AddAttribute(6, "alt");
            builder.AddAttribute(7, "draggable", "false");
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
