namespace Pelratix.UI.Chats;

/// <summary>
/// One of several files on their way in — which is what a shared file is: something the
/// owner handed over, not something the application went and read.
/// </summary>
public sealed record SharedFile(string Name, string MediaType, Func<Stream> Open);

/// <summary>
/// Files the application was asked to share, waiting for a thread to claim them.
/// </summary>
/// <remarks>
/// The files wait here until a page asks, and the event covers the case where one is
/// already open and should take them now rather than when it happens to ask. This is
/// claimed, not subscribed to: whoever takes them owns what becomes of them.
/// </remarks>
public sealed class SharedFiles
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Each Offer replaces this list, dropping earlier files nobody claimed.
    /// </summary>
    private List<SharedFile> _waiting = [];

    public event Action? Offered;

    public void Offer(IReadOnlyList<SharedFile> files)
    {
        // An empty share leaves waiting files in place and raises nothing.
        if (files.Count is 0)
            return;

        // A handful at most — someone sharing three hundred photos is not this.
        lock (_gate)
            _waiting = [.. files.Take(10)];

        // Raised after the lock is released, so handlers never run while holding the gate.
        Offered?.Invoke();
    }

    public IReadOnlyList<SharedFile> Take()
    {
        lock (_gate)
        {
            // Swapping in a new list hands the caller one no later Offer touches.
            var taken = _waiting;
            _waiting = [];
            return taken;
        }
    }
}
