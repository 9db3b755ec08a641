/*
 * IsOver is true when the wall clock reaches expiry or falls before the window's start, or when
 * monotonic elapsed time since creation reaches Lifetime, so changing the wall clock cannot
 * stretch the span.
 */
namespace Pelratix.Client.Sessions;

internal readonly record struct Lifespan(DateTimeOffset ExpiresAt, TimeSpan Lifetime, long Since)
{
    public static Lifespan Until(DateTimeOffset expiresAt, TimeSpan lifetime, TimeProvider clock)
        => new(expiresAt, lifetime, clock.GetTimestamp());

    public bool IsOver(TimeProvider clock)
    {
        var utcNow = clock.GetUtcNow();
        return utcNow >= ExpiresAt || utcNow < ExpiresAt - Lifetime || clock.GetElapsedTime(Since) >= Lifetime;
    }
}
