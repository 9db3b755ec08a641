namespace Pelratix.Client.Media;

/// <summary>
/// Routes the platform's after-the-fact accept/decline through the recipient's
/// actual authorization. It has no presentation or CallKit code of its own, and
/// gets no idea whether a platform ever shows anything.
///
/// The two things it owns are the way into the app and the
/// memory of which answer is real. A window whose context
/// died of old age is guaranteed: it cannot answer a secure item. A window whose context exists but whose
/// client has gone quiet is a deadlock every time the client is released without a controlled
/// shutdown, so liveness is a requirement.
/// </summary>
public sealed class SystemCallScreen : IDisposable
{
    /// <summary>Three times the heartbeat: a wedged process misses its beats long before this elapses.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

    private readonly ISystemCalls _host;
    private readonly TimeProvider _clock;
    private readonly Lock _holding = new();
    private Held? _held;

    public SystemCallScreen(ISystemCalls host, TimeProvider clock)
    {
        _host = host;
        _clock = clock;
        _host.Chosen += Hold;
    }

    /// <summary>Forwarded as the host reports each one, for observation only.</summary>
    public event Action<SystemCallChoice>? Chosen;

    /// <summary>The remembered answer, once: it is consumed even when it has aged out.</summary>
    public SystemCallChoice? Take()
    {
        using (_holding.EnterScope())
        {
            var held = _held;
            _held = null;
            return held is not null && _clock.GetUtcNow() - held.At < Window
                ? held.Choice
                : null;
        }
    }

    /// <summary>The window reached, and the client is alive to settle it.</summary>
    public void Reached()
    {
        _host.Reached();
    }

    public void End()
    {
        using (_holding.EnterScope())
        {
            _held = null;
        }

        _host.End();
    }

    public void Dispose()
    {
        _host.Chosen -= Hold;
    }

    private void Hold(SystemCallChoice choice)
    {
        using (_holding.EnterScope())
        {
            _held = new Held(choice, _clock.GetUtcNow());
        }

        Chosen?.Invoke(choice);
    }

    private sealed record Held(SystemCallChoice Choice, DateTimeOffset At);
}
