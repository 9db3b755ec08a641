using Pelratix.Client;
using Pelratix.Client.Media;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Media;

/// <summary>
/// The browser's sounds: tones and rings played by the page. Each tone's
/// bytes are handed over once; after that the page plays it by name.
/// </summary>
public sealed class BrowserSounds : ISounds
{
    private readonly IJSRuntime _script;
    private readonly ILogger<BrowserSounds> _log;

    // The tones already sent to the page. Each crosses the boundary once:
    // the first clip's bytes, and nothing on every cue after.
    private readonly HashSet<Sound> _known;
    private readonly Lock _knowing;

    public BrowserSounds(IJSRuntime script, ILogger<BrowserSounds> log)
    {
        _script = script;
        _log = log;
        _known = [];
        _knowing = new Lock();
    }

    // Sound is fire and forget: a cue that failed to play is not worth
    // interrupting what the listener is doing; the failure is only logged.
    public void Play(Sound sound) => Background.Forget(SendAsync("pelratix.sound.play", sound), _log, $"Playing {sound}");

    public void Ring(Sound sound) => Background.Forget(SendAsync("pelratix.sound.ring", sound), _log, $"Ringing {sound}");

    public void Hush() =>
        Background.Forget(
            _script.InvokeVoidAsync("pelratix.sound.hush").AsTask(),
            _log,
            "Hushing the ring"
        );

    /// <summary>Calls the page's function with the sound's name, adding the
    /// tone's bytes only while the page does not hold them yet.</summary>
    private async Task SendAsync(string function, Sound sound)
    {
        bool inTheBrowser;
        // The lock guards only the set, because a lock cannot hold across an await. Two first cues
        // of the same tone may therefore both send its bytes.
        lock (_knowing)
            inTheBrowser = _known.Contains(sound);

        await _script.InvokeVoidAsync(
            function,
            sound.ToString(),
            inTheBrowser ? null : Convert.ToBase64String(Tones.Of(sound))
        );

        // The tone counts as known only once the call has succeeded. After a failure, the next cue
        // sends the bytes again.
        lock (_knowing)
            _known.Add(sound);
    }
}
