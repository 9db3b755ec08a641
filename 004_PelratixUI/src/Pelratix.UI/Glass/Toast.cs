using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>
/// A glass notice that lifts in, sits, answers the pointer, and fades back.
/// Showing one replaces the notice behind it; without text, the last one
/// fades out in its place.
/// </summary>
public sealed class Toast : ComponentBase, IDisposable
{
    /// <summary>How long it stays before leaving on its own — a few seconds to
    /// read, then gone.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(4);

    /// <summary>How long the fade out lasts.</summary>
    public static readonly TimeSpan Leaving = TimeSpan.FromMilliseconds(150);

    private CancellationTokenSource? _timer;
    private (string? Text, object? Key) _shown;   // By the parent: what is shown, and its identity.
    private string? _leaving;                     // By the element: what is fading away.
    private int _holds;                           // From the pointer or the focus: the time waits.

    [Parameter] public string? Text { get; set; }
    [Parameter] public object? Key { get; set; }
    [Parameter] public string? Shape { get; set; }
    [Parameter] public string? ActionText { get; set; }
    [Parameter] public EventCallback OnAction { get; set; }
    [Parameter] public EventCallback OnExpired { get; set; }

    /// <summary>True when the notice sits inside a page's own pane, above its bottom bar;
    /// false floats it over the whole screen near the bottom edge.</summary>
    [Parameter] public bool IsInPane { get; set; }
    [Inject] private TimeProvider Clock { get; set; } = default!;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        StopTimer();
    }

    protected override void OnParametersSet()
    {
        // Key is compared with Equals. The same text with a new key counts as a new notice and
        // restarts the timer.
        if (Text == _shown.Text && Equals(Key, _shown.Key))
            return;
        var previous = _shown.Text;
        _shown = (Text, Key);
        // A new notice starts with no holds, even if the pointer is still over the old one.
        _holds = 0;
        StopTimer();
        if (Text is null)
        {
            // It fades only if something was showing; this is not awaited.
            if (previous is not null)
                _ = LeaveAsync(previous);
            return;
        }
        // Clearing _leaving makes any pending LeaveAsync see a change and return without
        // re-rendering.
        _leaving = null;
        StartTimer();
    }

    private void Hold()
    {
        // Holds are counted, so hover and focus together both have to end. Hover plus focus gives
        // 2; the mouse leaving gives 1, and the timer stays stopped.
        _holds++;
        StopTimer();
    }

    private void Release()
    {
        // Clamped at zero, so an unmatched leave or focusout cannot drive it negative.
        _holds = Math.Max(0, _holds - 1);
        // The timer restarts from the full Lifetime, not from the time left.
        if (_holds == 0 && Text is not null)
            StartTimer();
    }

    private void StartTimer()
    {
        // Stopping first means only one ExpireAsync is ever pending.
        StopTimer();
        _timer = new CancellationTokenSource();
        _ = ExpireAsync(_timer.Token);
    }

    private void StopTimer()
    {
        // Cancelling makes the pending delay throw, so its ExpireAsync returns without firing.
        _timer?.Cancel();
        _timer?.Dispose();
        _timer = null;
    }

    private async Task LeaveAsync(string text)
    {
        _leaving = text;
        // The delay runs on the injected TimeProvider, so tests can advance time.
        await Task.Delay(Leaving, Clock);
        if (_leaving != text)
            return;                 // Another notice came up inside the fade: let it stand.
        _leaving = null;
        // This continuation may not run on the renderer's context, hence InvokeAsync. The
        // re-render removes the faded element.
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
            return;                 // Values changed in flight, or the pointer came by.
        }
        // Leaving is the parent's to decide: it clears or replaces the text.
        await InvokeAsync(() => OnExpired.InvokeAsync());
    }

    private Task ActAsync()
    {
        StopTimer();                // The notice goes with the action, and no sooner.
        return OnAction.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The live region is always rendered, so screen readers see it before its content changes.
        // pointer-events-none lets clicks pass through it; the notice turns them back on.
        __builder.AddAttribute(1, "class", "pointer-events-none " + (IsInPane ? "absolute bottom-[72px] phone:bottom-[calc(80px+var(--safe-bottom,0px))]" : "fixed bottom-6") + " inset-x-0 z-50 flex justify-center px-4 phone:px-5");
        __builder.AddAttribute(2, "role", "status");
        __builder.AddAttribute(3, "aria-live", "polite");
        // During the fade Text is null, and _leaving keeps the old text on screen.
        var shown = Text ?? _leaving;
        if (shown is not null)
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "glass-popup pointer-events-auto flex h-11 max-w-full items-center gap-2 rounded-toast pr-2 pl-4 text-body "
                + "text-label phone:h-[55px] phone:max-w-[325px] phone:gap-2 phone:rounded-[27.5px] phone:pl-5 "
                + (ActionText is null ? null : "phone:w-full") + " transition-[opacity,translate] "
                + "starting:translate-y-2 starting:opacity-0 motion-reduce:starting:translate-y-0 "
                + (Text is null ? "translate-y-2 opacity-0 motion-reduce:translate-y-0" : null) + " "
                + (ActionText is null ? "pr-4 phone:pr-5" : null));
            __builder.AddAttribute(6, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, Hold));
            __builder.AddAttribute(7, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, Release));
            __builder.AddAttribute(8, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, Hold));
            __builder.AddAttribute(9, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, Release));
            if (Shape is not null)
            {
                __builder.OpenComponent<Icon>(10);
                __builder.AddComponentParameter(11, "Shape", Shape);
                __builder.AddComponentParameter(12, "Class", "size-4 shrink-0 phone:size-5");
                __builder.CloseComponent();
            }
            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "truncate font-medium phone:font-normal " + (ActionText is null ? null : "phone:flex-1"));
            __builder.AddContent(15, shown);
            __builder.CloseElement();
            // A fading notice shows no action button, so it cannot be pressed on the way out.
            if (ActionText is not null && Text is not null)
            {
                __builder.OpenElement(16, "button");
                __builder.AddAttribute(17, "type", "button");
                __builder.AddAttribute(18, "class", "focus-ring ml-3 h-8 shrink-0 cursor-pointer rounded-capsule px-2 text-body font-semibold text-accent hover:bg-tint/8");
                __builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ActAsync));
                __builder.AddContent(20, ActionText);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
