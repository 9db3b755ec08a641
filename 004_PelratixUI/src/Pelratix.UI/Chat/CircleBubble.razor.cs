/*
 * Shows a message as a playable video circle: when a new message arrives it resets playback state
 * and fetches the video URL from Photos, then each toggle calls a script on the video element and
 * raises OnPlay only when playback starts.
 */
using System;
using System.Threading.Tasks;
using Pelratix.Core.Conversations;
using Pelratix.UI.Platform.Media;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Chat;

public partial class CircleBubble : ComponentBase
{
    [Parameter, EditorRequired] public required Message Message { get; set; }
    [Parameter] public EventCallback OnPlay { get; set; }

    [Inject] private Photos Photos { get; set; } = null!;
    [Inject] private IJSRuntime Script { get; set; } = null!;

    private ElementReference _video;
    private string? _url;
    private Guid _drawn;
    private bool _isPlaying;

    private string Time => Times.Clock((Message.Letter as VideoNote)?.Duration ?? TimeSpan.Zero);
    private bool IsUnplayed => Message is { Direction: Direction.Incoming, IsPlayed: false };

    protected override async Task OnParametersSetAsync()
    {
        // A new message, or a URL that came back null, triggers a fresh fetch; the same message
        // with a URL skips it.
        if (_drawn == Message.Id && _url is not null) return;
        _drawn = Message.Id;
        _isPlaying = false;
        _url = await Photos.UrlOfAsync(Message);
    }

    private async Task ToggleAsync()
    {
        if (_url is null) return;
        try
        {
            // The script reports whether the video now plays; a script error counts as stopped.
            var playing = await Script.InvokeAsync<bool>("pelratix.circle.toggle", _video);
            _isPlaying = playing;
        }
        catch (JSException)
        {
            _isPlaying = false;
        }

        if (_isPlaying)
            await OnPlay.InvokeAsync();
    }

    private void OnEnded() => _isPlaying = false;
}
