using Pelratix.Client.Media;

namespace Pelratix.UI.Chat;

/// <summary>
/// The voice record the composer runs — press and hold the message button to speak, let go to
/// send, drag away to drop it. Held ↦ locked ↦ reviewed: three stages while recording, and a
/// fourth, passive one once the note is a clip to hear back before it is sent. Platform-free;
/// reads a <see cref="TimeProvider"/> so the stopwatch is testable.
/// </summary>
public sealed class Recording(IVoiceRecorder recorder, IHaptics haptics, TimeProvider clock) : IDisposable
{
    /// <summary>
    /// A clip shorter than this is dropped when the message button is let go — a stray tap sends
    /// nothing.
    /// </summary>
    public static readonly TimeSpan Shortest = TimeSpan.FromMilliseconds(500);

    private ITimer? _ticker;
    private DateTimeOffset _startedAt;
    private bool _isStarting, _isAbandoned, _isLockWanted;

    public event Action? Changed;

    public RecordingStage Stage { get; private set; }

    /// <summary>The clip a stopped recording captured, and the identity drawn for it.</summary>
    public VoiceRecording? Recorded { get; private set; }
    public Guid RecordedId { get; private set; }

    /// <summary>
    /// How long the voice has been running, counted off the clock — kept for the length of a
    /// finished clip too, which is the length the composer stamps on it.
    /// </summary>
    public TimeSpan Elapsed => Stage switch
    {
        RecordingStage.Idle => TimeSpan.Zero,
        RecordingStage.Review => Recorded?.Duration ?? TimeSpan.Zero,
        _ => clock.GetUtcNow() - _startedAt,
    };

    /// <summary>Asks the platform to record. False when that is not allowed.</summary>
    public async Task<bool> StartAsync(CancellationToken cancellationToken)
    {
        // A repeat press while running or still asking reports success and starts nothing.
        if (Stage != RecordingStage.Idle || _isStarting) return true;
        _isStarting = true;
        // These flags catch a lock, cancel or let-go that arrives while the platform is still
        // being asked. Stage is still Idle then, so those calls would otherwise be lost.
        _isAbandoned = false;
        _isLockWanted = false;
        try
        {
            if (!await recorder.StartAsync(cancellationToken)) return false;
        }
        finally
        {
            _isStarting = false;
        }
        // The voice was let go or cancelled during the ask, so the platform's new recording is
        // cancelled and Stage stays Idle. This still returns true, since recording was allowed.
        if (_isAbandoned)
        {
            await recorder.CancelAsync(cancellationToken);
            return true;
        }
        // The stopwatch starts only once the platform has begun, so time spent on a permission
        // prompt is not counted.
        _startedAt = clock.GetUtcNow();
        Stage = _isLockWanted ? RecordingStage.Locked : RecordingStage.Holding;
        _ticker?.Dispose();
        // Nothing else raises Changed while the voice runs, so this tick is what moves the shown
        // time.
        _ticker = clock.CreateTimer(_ => Changed?.Invoke(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        Changed?.Invoke();
        return true;
    }

    public void Lock()
    {
        _isLockWanted = _isStarting;
        if (Stage != RecordingStage.Holding) return;
        Stage = RecordingStage.Locked;
        haptics.Play(Haptic.Selection);
        Changed?.Invoke();
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Only a locked recording goes to review; a held one ends through FinishAsync.
        if (Stage != RecordingStage.Locked) return;
        _ticker?.Dispose(); _ticker = null;
        var recording = await recorder.StopAsync(cancellationToken);
        Recorded = recording;
        RecordedId = Guid.NewGuid();
        // With no clip from the platform there is nothing to hear back, so the recording returns
        // to Idle.
        Stage = recording is null ? RecordingStage.Idle : RecordingStage.Review;
        Changed?.Invoke();
    }

    public async Task CancelAsync(CancellationToken cancellationToken)
    {
        _isAbandoned = _isStarting;
        if (Stage == RecordingStage.Idle) return;
        // This is read before Stop resets Stage. In Review the platform has already stopped, so
        // only a live recording is cancelled.
        var heard = Stage != RecordingStage.Review;
        Stop();
        haptics.Play(Haptic.Warning);
        if (heard) await recorder.CancelAsync(cancellationToken);
    }

    /// <summary>
    /// Lets go of the voice — the clip to send, or <see langword="null"/> when there is none, or
    /// when a held clip ran shorter than <see cref="Shortest"/>.
    /// </summary>
    public async Task<VoiceRecording?> FinishAsync(CancellationToken cancellationToken)
    {
        _isAbandoned = _isStarting;
        if (Stage == RecordingStage.Idle) return null;
        if (Stage == RecordingStage.Review)
        {
            var heard = Recorded;
            Stop();
            return heard;
        }
        // This is measured before Stop, because Elapsed reads zero afterwards. A locked clip is
        // never too short.
        var tooShort = Stage == RecordingStage.Holding && Elapsed < Shortest;
        Stop();
        if (tooShort)
        {
            await recorder.CancelAsync(cancellationToken);
            return null;
        }
        return await recorder.StopAsync(cancellationToken);
    }

    public void Dispose()
    {
        if (Stage is RecordingStage.Holding or RecordingStage.Locked)
            _ = recorder.CancelAsync(CancellationToken.None);
        _ticker?.Dispose();
    }

    private void Stop()
    {
        _ticker?.Dispose(); _ticker = null;
        Recorded = null;
        Stage = RecordingStage.Idle;
        Changed?.Invoke();
    }
}
