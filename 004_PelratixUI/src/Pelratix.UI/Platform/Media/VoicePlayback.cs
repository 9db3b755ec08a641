using Pelratix.Client.Media;
using Pelratix.Core.Conversations;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Media;

/// <summary>
/// What hears one voice note at a time, for the page. The player holds a
/// clip; this holds the clock over it — a tick every tenth of a second,
/// which may come on a thread of its own — because the clock reads the
/// player, and a markup file does not hold a timer.
/// </summary>
public sealed class VoicePlayback(IVoicePlayer player, TimeProvider clock) : IDisposable
{
    // The rates a press steps through, then back to the first.
    private static readonly double[] Rates = [1.0, 1.5, 2.0];
    /// <summary>
    /// One tick every 100 ms while a note plays.
    /// </summary>
    private static readonly TimeSpan Following = TimeSpan.FromMilliseconds(100);

    private readonly IVoicePlayer _player = player;
    private readonly TimeProvider _clock = clock;

    private SynchronizationContext? _renderer;
    private ITimer? _ticker;
    private bool _isAsking;
    private VoiceNote? _voice;

    public event Action? Changed;

    public Guid? Current { get; private set; }
    public string? Author { get; private set; }
    public bool IsPlaying { get; private set; }
    public TimeSpan At { get; private set; }
    public TimeSpan Length { get; private set; }
    public double Rate { get; private set; } = 1.0;

    // The bar's width: how far into the clip, from 0 to 1.
    public double Progress => Length > TimeSpan.Zero ? Math.Clamp(At / Length, 0.0, 1.0) : 0.0;

    public Task ToggleAsync(Guid id, VoiceNote voice, CancellationToken cancellationToken) =>
        ToggleAsync(id, voice, author: null, cancellationToken);

    /// <summary>Pauses the note if it is playing, resumes it if it is the
    /// paused one, and plays it from the start otherwise. When the play
    /// fails, <see cref="Current"/> is cleared and the page is told.</summary>
    public async Task ToggleAsync(Guid id, VoiceNote voice, string? author, CancellationToken cancellationToken)
    {
        // The context the page calls from, so that ticks are posted back to it.
        _renderer ??= SynchronizationContext.Current;

        // Pausing keeps Current and _voice, so the next toggle can resume.
        if (Current == id && IsPlaying)
        {
            await _player.PauseAsync(cancellationToken);

            IsPlaying = false;
            Follow(false);
            Changed?.Invoke();

            return;
        }

        // The paused note resumes; when the player no longer holds it, it
        // is played anew.
        bool isResumed = Current == id && await _player.ResumeAsync(cancellationToken);

        if (isResumed)
        {
            IsPlaying = true;
            Follow(true);
            Changed?.Invoke();

            return;
        }

        // Length comes from the note until the player reports one; At starts from zero.
        Current = id;
        Author = author;
        _voice = voice;
        At = TimeSpan.Zero;
        Length = voice.Duration;

        IsPlaying = await _player.PlayAsync(voice.Content, voice.MediaType, cancellationToken);

        // A failed play clears Current, so the next toggle plays anew; the chosen rate carries
        // over to the new clip.
        if (!IsPlaying)
            Current = null;
        else if (Rate != 1.0)
            await _player.SetRateAsync(Rate, cancellationToken);

        Follow(IsPlaying);
        Changed?.Invoke();
    }

    // Toggles the note last played, if there is one.
    public Task ToggleCurrentAsync(CancellationToken cancellationToken) =>
        Current is { } id && _voice is { } voice
            ? ToggleAsync(id, voice, Author, cancellationToken)
            : Task.CompletedTask;

    /// <summary>Stops the playback and forgets the note.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (Current is null)
            return;

        await _player.PauseAsync(cancellationToken);

        Current = null;
        Author = null;
        _voice = null;
        IsPlaying = false;
        At = TimeSpan.Zero;
        Follow(false);
        Changed?.Invoke();
    }

    public async Task NextRateAsync(CancellationToken cancellationToken)
    {
        // Steps 1.0 → 1.5 → 2.0 → 1.0; a rate missing from Rates gives index -1, which lands on
        // 1.0.
        Rate = Rates[(Array.IndexOf(Rates, Rate) + 1) % Rates.Length];

        if (Current is not null)
            await _player.SetRateAsync(Rate, cancellationToken);

        Changed?.Invoke();
    }

    /// <summary>Stops the clock.</summary>
    public void Dispose() => Follow(false);

    private void Follow(bool isOn)
    {
        // The old timer is disposed first, so at most one ticker runs.
        _ticker?.Dispose();

        _ticker = isOn ? _clock.CreateTimer(_ => OnRenderer(), null, Following, Following) : null;
    }

    // The clock may tick on a thread of its own: the question is asked on
    // the thread the page renders on, and the answer is discarded if the
    // telling has ended or moved on before it comes.
    private void OnRenderer()
    {
        // With no captured context, the ask runs on the timer's thread.
        if (_renderer is null)
            _ = AskAsync();
        else
            _renderer.Post(_ => _ = AskAsync(), null);
    }

    private async Task AskAsync()
    {
        // Ticks that arrive while an ask is pending are dropped, so slow answers do not pile up.
        if (_isAsking || Current is not { } asked || !IsPlaying)
            return;

        _isAsking = true;

        try
        {
            VoicePosition? position = await _player.PositionAsync(CancellationToken.None);

            // The answer is discarded when the note changed or paused while it was awaited.
            if (Current != asked || !IsPlaying)
                return;

            // No clip, or the clip came to its end.
            if (position is null || !position.IsPlaying)
            {
                Current = null;
                IsPlaying = false;
                At = TimeSpan.Zero;
                Follow(false);
            }
            else
            {
                At = position.At;

                // A zero length from the player keeps the note's own length.
                if (position.Length > TimeSpan.Zero)
                    Length = position.Length;
            }

            Changed?.Invoke();
        }
        catch (JSException)
        {
            // The page failed the ask; the next tick asks again.
        }
        catch (JSDisconnectedException)
        {
            // Gone by the time the ask was made.
        }
        finally
        {
            _isAsking = false;
        }
    }
}
