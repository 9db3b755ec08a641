using Pelratix.UI.Platform.Media;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Chats;

/// <summary>
/// The floating player over the chat column while a voice note is being
/// heard: play or pause, the speed, and a button to stop.
/// </summary>
public partial class NowPlaying : ComponentBase, IDisposable
{
    [Inject] VoicePlayback Playback { get; set; } = default!;

    /// <summary>The current speed, as shown on its button.</summary>
    string Rate => Playback.Rate.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "×";

    protected override void OnInitialized() => Playback.Changed += OnChanged;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        // Unsubscribing stops Playback holding this component and re-rendering it after disposal.
        Playback.Changed -= OnChanged;
    }

    /// <summary>
    /// Changed may fire off the renderer's thread, so InvokeAsync moves the rerender onto the
    /// component's dispatcher.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);
}
