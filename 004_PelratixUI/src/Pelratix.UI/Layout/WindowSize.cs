using Microsoft.JSInterop;

namespace Pelratix.UI.Layout;

/// <summary>
/// Whether the window is a phone's, as the page reports it, and when that changes.
/// </summary>
public sealed class WindowSize(IJSRuntime script) : IAsyncDisposable
{
    private DotNetObjectReference<WindowSize>? _owner;

    /// <summary>Raised when the window crosses between a phone and the rest of them.</summary>
    public event Action? Changed;

    /// <summary>Whether the window is a phone's.</summary>
    public bool IsPhone { get; private set; }

    public async ValueTask WatchAsync()
    {
        if (_owner is not null)
            return;

        _owner = DotNetObjectReference.Create(this);
        var isPhone = await script.InvokeAsync<bool>("pelratix.phone.watch", _owner);
        Become(isPhone);
    }

    /// <summary>Called from the page at each crossing of the boundary.</summary>
    [JSInvokable]
    public void OnPhoneChanged(bool isPhone) => Become(isPhone);

    public ValueTask DisposeAsync()
    {
        _owner?.Dispose();
        _owner = null;
        return ValueTask.CompletedTask;
    }

    private void Become(bool isPhone)
    {
        if (isPhone == IsPhone)
            return;

        IsPhone = isPhone;
        Changed?.Invoke();
    }
}
