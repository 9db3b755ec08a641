using Pelratix.Client.Media;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Media;

/// <summary>
/// Recording voice notes, through <c>wwwroot/voice.js</c>. What the page
/// answers is a <see cref="VoiceRecording"/> or none.
/// </summary>
public sealed class BrowserVoiceRecorder(IJSRuntime script) : IVoiceRecorder
{
    // The microphone refused: false.
    public async Task<bool> StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await script.InvokeVoidAsync("pelratix.voice.start", cancellationToken);

            return true;
        }
        catch (JSException)
        {
            return false;
        }
    }

    // null when the page gave back no recording.
    public async Task<VoiceRecording?> StopAsync(CancellationToken cancellationToken)
    {
        Recorded? recorded = await script.InvokeAsync<Recorded?>("pelratix.voice.stop", cancellationToken);

        return recorded is null
            ? null
            : new VoiceRecording(
                Convert.FromBase64String(recorded.Data),
                recorded.MediaType,
                TimeSpan.FromMilliseconds(recorded.Milliseconds)
            );
    }

    public async Task CancelAsync(CancellationToken cancellationToken) =>
        await script.InvokeVoidAsync("pelratix.voice.cancel", cancellationToken);

    internal sealed record Recorded(string Data, string MediaType, double Milliseconds);
}
