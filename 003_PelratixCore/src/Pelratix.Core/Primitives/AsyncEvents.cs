/*
 * Raises an async multicast delegate by awaiting each subscriber in invocation-list order, one
 * after another. A handler starts only when the previous one has finished, and an exception skips
 * the rest. A null delegate completes at once.
 */
namespace Pelratix.Core.Primitives;

public static class AsyncEvents
{
    public static async Task RaiseAsync(this Func<Task>? handlers)
    {
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Func<Task>>()) await handler();
    }

    public static async Task RaiseAsync<T>(this Func<T, Task>? handlers, T value)
    {
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Func<T, Task>>()) await handler(value);
    }

    public static async Task RaiseAsync<T1, T2>(this Func<T1, T2, Task>? handlers, T1 first, T2 second)
    {
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Func<T1, T2, Task>>()) await handler(first, second);
    }
}
