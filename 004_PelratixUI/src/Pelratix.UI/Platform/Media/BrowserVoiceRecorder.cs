using Pelratix.Client.Media;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Media;

/// <summary>
/// Recording voice notes, through <c>wwwroot/voice.js</c>. What the page
/// answers is a <see cref="VoiceRecording"/> or none.
/// </summary>
public sealed class BrowserVoiceRecorder(IJSRuntime script) : IVoiceRecorder
{
    // The longest clip read back, as large as a file may be.
    private const long Largest = 16 * 1024 * 1024;

    // The microphone refused: false.
    public async Task<bool> StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Any JSException, refusal or other, is reported as false.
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
        // The JS stream reference is disposed once its content has been copied.
        Recorded? recorded = await script.InvokeAsync<Recorded?>("pelratix.voice.stop", cancellationToken);

        if (recorded is null)
            return null;

        // The clip comes as a stream: an answer over a server circuit is too small to carry it whole.
        await using (recorded.Data)
        {
            // The read is capped at Largest: 16 × 1024 × 1024 = 16,777,216 bytes.
            await using Stream stream = await recorded.Data.OpenReadStreamAsync(Largest, cancellationToken);
            using MemoryStream content = new();
            await stream.CopyToAsync(content, cancellationToken);

            // The page reports the length in milliseconds.
            return new VoiceRecording(content.ToArray(), recorded.MediaType, TimeSpan.FromMilliseconds(recorded.Milliseconds));
        }
    }

    public async Task CancelAsync(CancellationToken cancellationToken) =>
        await script.InvokeVoidAsync("pelratix.voice.cancel", cancellationToken);

    internal sealed record Recorded(IJSStreamReference Data, string MediaType, double Milliseconds);
}
