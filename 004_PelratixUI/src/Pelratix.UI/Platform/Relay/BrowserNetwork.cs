using Pelratix.Client.Relay;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Relay;

public sealed class BrowserNetwork : INetwork, IAsyncDisposable
{
    private readonly IJSRuntime _script;

    private IJSObjectReference? _module;
    private IJSObjectReference? _watch;
    private DotNetObjectReference<BrowserNetwork>? _owner;

    private Task? _watching;

    public BrowserNetwork(IJSRuntime script)
    {
        _script = script;

        // Until the browser says otherwise, a connection gets to try. Starting
        // offline would hold it back and only retry once something else fails.
        IsOnline = true;
    }

    /// <summary>
    /// Reads the browser's own account of the connection.
    /// </summary>
    public ValueTask WatchAsync(CancellationToken cancellationToken)
    {
        if (_watching is null || _watching.IsFaulted || _watching.IsCanceled)
            _watching = WatchOnceAsync(cancellationToken);

        return new ValueTask(_watching);
    }

    private async Task WatchOnceAsync(CancellationToken cancellationToken)
    {
        _module = await _script.InvokeAsync<IJSObjectReference>(
            "import", cancellationToken, "./_content/Pelratix.UI/modules/network.js");

        _owner = DotNetObjectReference.Create(this);

        _watch = await _module.InvokeAsync<IJSObjectReference>(
            "watch", cancellationToken, _owner);
    }

    public event Action? Changed;

    public bool IsOnline { get; private set; }

    [JSInvokable]
    public void Report(bool isOnline)
    {
        if (isOnline == IsOnline)
            return;

        IsOnline = isOnline;

        Changed?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_watch is not null)
            {
                await _watch.InvokeVoidAsync("dispose");
                await _watch.DisposeAsync();
            }

            if (_module is not null)
                await _module.DisposeAsync();
        }
        catch (Exception exception) when (
            exception is JSDisconnectedException ||
            exception is TaskCanceledException)
        {
            // The circuit has already gone away, so there is nothing to remove.
        }

        _owner?.Dispose();
    }
}
