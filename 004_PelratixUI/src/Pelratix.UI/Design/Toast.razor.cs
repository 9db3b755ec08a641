using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Design;

/// <summary>Transient notification shown until its lifetime runs out, with an optional
/// single action.</summary>
/// <remarks>
/// The lifetime is restarted whenever <see cref="Text"/> or <see cref="Key"/> changes, so a
/// queue can keep one toast alive while it cycles through its items by presenting a new key
/// rather than letting it expire and reappear. A <c>null</c> text means the content is gone:
/// the toast keeps the last text marked as leaving and lets the element go once its leaving
/// animation has had time to play, so an abrupt removal still looks intentional.
/// </remarks>
public partial class Toast : ComponentBase, IDisposable
{
    /// <summary>How long an unanswered toast stays in view.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(5);

    /// <summary>Time the leaving animation is allowed to run before the element is removed.</summary>
    public static readonly TimeSpan Leaving = TimeSpan.FromMilliseconds(150);

    private CancellationTokenSource? _timer;
    private (string? Text, object? Key) _shown;
    private string? _leaving;

    /// <summary>The message; <c>null</c> to hide.</summary>
    [Parameter]
    public string? Text { get; set; }

    /// <summary>Identity of the current content, for knowing when a new toast has arrived.</summary>
    [Parameter]
    public object? Key { get; set; }

    [Parameter]
    public Glyph Glyph { get; set; } = Glyph.Check;

    /// <summary>Label of the single action offered; hidden when <c>null</c>.</summary>
    [Parameter]
    public string? ActionLabel { get; set; }

    /// <summary>Called by the action, which stops the dismissal timer first rather than racing it.</summary>
    [Parameter]
    public EventCallback OnAction { get; set; }

    /// <summary>Called when the lifetime elapses without being cancelled, to take the next item
    /// or give up.</summary>
    [Parameter]
    public EventCallback OnExpired { get; set; }

    [Inject]
    private TimeProvider Clock { get; set; } = null!;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        _timer?.Cancel();
        _timer?.Dispose();
    }

    protected override void OnParametersSet()
    {
        if (Text == _shown.Text && Equals(Key, _shown.Key))
        {
            return;
        }

        var previous = _shown.Text;
        _shown = (Text, Key);
        _timer?.Cancel();
        _timer?.Dispose();
        _timer = null;

        if (Text is null)
        {
            if (previous is not null)
            {
                _ = LeaveAsync(previous);
            }
            return;
        }

        _leaving = null;
        _timer = new();
        _ = ExpireAsync(_timer.Token);
    }

    // A hidden toast is not unmounted immediately: it stays marked as leaving, then goes. The
    // field is compared with the text after the delay, because another item can arrive while
    // the first is still going.
    private async Task LeaveAsync(string text)
    {
        _leaving = text;
        await Task.Delay(Leaving, Clock);
        if (_leaving != text)
        {
            return;
        }
        _leaving = null;
        await InvokeAsync(StateHasChanged);
    }

    private async Task ExpireAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(Lifetime, Clock, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        await InvokeAsync(() => OnExpired.InvokeAsync());
    }

    private Task ActAsync()
    {
        _timer?.Cancel();
        return OnAction.InvokeAsync();
    }
}
