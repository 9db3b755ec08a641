namespace Pelratix.UI.Entry;

using Pelratix.Client.Sessions;

/// <summary>How much of a burner is left, ticked once every half minute while there is one — so a set-up with no burner keeps no timer alive.</summary>
public sealed class BurnerCountdown : System.IDisposable
{
    /// <summary>Having to state it only matters once there is under this long to go.</summary>
    public static readonly System.TimeSpan Warning = System.TimeSpan.FromMinutes(10);

    private static readonly System.TimeSpan Tick = System.TimeSpan.FromSeconds(30);
    private readonly Session _session;
    private readonly System.TimeProvider _clock;
    private System.Threading.ITimer? _ticker;

    public BurnerCountdown(Session session, System.TimeProvider clock)
    {
        this._session = session;
        this._clock = clock;
        session.Changed += this.Follow;
        this.Follow();
    }

    public event System.Action? Changed;

    /// <summary>
    /// Null when there is no burner. Clamped at zero, so a burner past its end reads as zero time
    /// left rather than negative.
    /// </summary>
    public System.TimeSpan? Left => this._session.BurnerExpiresAt is { } endsAt
        ? Max(endsAt - this._clock.GetUtcNow(), System.TimeSpan.Zero) : (System.TimeSpan?)null;

    /// <summary>When the burner runs out, if there is one.</summary>
    public System.DateTimeOffset? EndsAt => this._session.BurnerExpiresAt;

    public bool IsWarningDue => this.Left is { } left && left <= Warning && !this.IsAcknowledged;

    public bool IsAcknowledged { get; private set; }

    private static System.TimeSpan Max(System.TimeSpan left, System.TimeSpan right)
        => left > right ? left : right;

    /// <summary>Dismiss the notice for as long as this burner lasts.</summary>
    public void Acknowledge()
    {
        this.IsAcknowledged = true;
        this.Changed?.Invoke();
    }

    public void Dispose()
    {
        this._session.Changed -= this.Follow;
        this._ticker?.Dispose();
    }

    private void Follow()
    {
        if (this._session.BurnerExpiresAt is null)
        {
            // Changed is raised only if a timer was running, so a session that never had a burner
            // stays quiet.
            var wasRunning = this._ticker is not null;
            this._ticker?.Dispose();
            this._ticker = null;
            // An acknowledgement lasts only as long as this burner. Clearing it here means the
            // next burner warns again.
            this.IsAcknowledged = false;
            if (wasRunning) this.Changed?.Invoke();
            return;
        }

        // ??= keeps one timer however often the session changes. Its first tick comes 30 seconds
        // in, not at once.
        this._ticker ??= this._clock.CreateTimer(_ => this.Changed?.Invoke(), null, Tick, Tick);
    }
}
