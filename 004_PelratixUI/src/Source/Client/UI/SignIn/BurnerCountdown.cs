using Pelratix.Client.Sessions;
using Microsoft.Extensions.DependencyInjection;

namespace Pelratix.UI.SignIn;

/// <summary>What a burner session has left, ticking while a burner runs so what is shown follows it as it runs out, not only when the session changes.</summary>
public sealed class BurnerCountdown : IDisposable
{
    /// <summary>How long before its end a burner's running out is told.</summary>
    public static readonly TimeSpan Warning = TimeSpan.FromMinutes(10);

    /// <summary>How often the countdown refreshes, often enough for a readout in minutes.</summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);

    private readonly Session _session;

    private readonly TimeProvider _clock;

    private ITimer? _ticker;

    public BurnerCountdown(Session session, TimeProvider clock)
    {
        _session = session;
        _clock = clock;
        _session.Changed += Follow;
        Follow();
    }

    /// <summary>How long the current burner has left, <c>null</c> when there is no burner at all.</summary>
    public TimeSpan? Left
        => _session.BurnerExpiresAt is { } endsAt ? Max(endsAt - _clock.GetUtcNow(), TimeSpan.Zero) : null;

    /// <summary>When the current burner ends, <c>null</c> when there is no burner at all.</summary>
    public DateTimeOffset? EndsAt => _session.BurnerExpiresAt;

    /// <summary>Whether the burner has run long enough that its end should not be a surprise any longer.</summary>
    public bool IsWarningDue => Left is { } left && left <= Warning && !IsAcknowledged;

    /// <summary>Whether the person has said they know, so one burner is told about once rather than at every minute of it.</summary>
    public bool IsAcknowledged { get; private set; }

    public event Action? Changed;

    public void Acknowledge()
    {
        IsAcknowledged = true;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        _session.Changed -= Follow;
        _ticker?.Dispose();
    }

    private static TimeSpan Max(TimeSpan left, TimeSpan right) => left > right ? left : right;

    /// <remarks>Ticks only while a burner runs, and forgets an acknowledgement once none does.</remarks>
    private void Follow()
    {
        if (_session.BurnerExpiresAt is null)
        {
            _ticker?.Dispose();
            _ticker = null;
            IsAcknowledged = false;
            return;
        }
        _ticker ??= _clock.CreateTimer(_ => Changed?.Invoke(), null, Tick, Tick);
    }
}

/// <summary>How a burner's time left is read out.</summary>
/// <remarks>One way, so a minute means the same thing on every screen a burner is on.</remarks>
public static class BurnerTime
{
    /// <returns>Hours and minutes from an hour up, and below it whole minutes rounded up, never fewer than one.</returns>
    public static string Of(TimeSpan left)
        => left.TotalHours >= 1
            ? $"{(int)left.TotalHours} {Messages.Settings.Hours} {left.Minutes} {Messages.Settings.Minutes}"
            : $"{Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))} {Messages.Settings.Minutes}";
}
