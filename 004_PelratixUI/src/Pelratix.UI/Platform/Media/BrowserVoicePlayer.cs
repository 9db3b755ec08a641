using Pelratix.Client.Media;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Media;

/// <summary>
/// Playback of voice notes, through <c>wwwroot/voice.js</c> — a clip,
/// played from the decrypted bytes.
/// </summary>
public sealed class BrowserVoicePlayer(IJSRuntime script) : IVoicePlayer
{
    // The page refused the clip: nothing plays, and false says so.
    public async Task<bool> PlayAsync(byte[] content, string mediaType, CancellationToken cancellationToken)
    {
        try
        {
            // The clip crosses as a base64 string.
            await script.InvokeVoidAsync("pelratix.voice.play", cancellationToken, Convert.ToBase64String(content), mediaType);

            return true;
        }
        catch (JSException)
        {
            // Only a refusal by the page becomes false. A disconnect or a cancellation still
            // throws.
            return false;
        }
    }

    public async Task PauseAsync(CancellationToken cancellationToken) =>
        await script.InvokeVoidAsync("pelratix.voice.pause", cancellationToken);

    // False when the page no longer holds a paused clip to go on with.
    public async Task<bool> ResumeAsync(CancellationToken cancellationToken) =>
        await script.InvokeAsync<bool>("pelratix.voice.resume", cancellationToken);

    public async Task SetRateAsync(double rate, CancellationToken cancellationToken) =>
        await script.InvokeVoidAsync("pelratix.voice.rate", cancellationToken, rate);

    public async Task<VoicePosition?> PositionAsync(CancellationToken cancellationToken)
    {
        // The page reports seconds, or null when it holds no clip. For example, At 1.5 becomes a
        // TimeSpan of 1.5 seconds.
        Position? position = await script.InvokeAsync<Position?>("pelratix.voice.position", cancellationToken);

        return position is null
            ? null
            : new VoicePosition(TimeSpan.FromSeconds(position.At), TimeSpan.FromSeconds(position.Length), position.IsPlaying);
    }

    /// <summary>
    /// The page's object binds to these properties by name, so renaming one breaks the position.
    /// </summary>
    internal sealed record Position(double At, double Length, bool IsPlaying);
}
