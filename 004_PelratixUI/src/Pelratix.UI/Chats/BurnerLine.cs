/*
 * Renders a compact status line for the rail, driven by an injected burner countdown and the
 * current session. While the session is temporary, it draws a button with the countdown text;
 * clicking the button sets _isEnding, which opens a TemporaryEnd component, and that component's
 * close callback clears the flag. Otherwise, when the countdown has time left, it shows a warning
 * paragraph with the formatted banner. With neither, nothing renders. Both services' Changed
 * events trigger a re-render; the handlers are attached in OnInitialized and removed in Dispose.
 */
using Pelratix.Client.Sessions;
using Pelratix.Core;
using Pelratix.UI.Entry;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Chats;

/// <summary>The burner countdown as a rail's own status line: a temporary session's countdown that opens its ending, or the time left before the burn as a warning. Gone once disabled.</summary>
public class BurnerLine : ComponentBase, IDisposable
{
    [Inject] private BurnerCountdown Countdown { get; set; } = default!;
    [Inject] private Session Session { get; set; } = default!;

    /// <summary>
    /// Set by the button's click and cleared by TemporaryEnd's OnClose. It is passed on as IsOpen,
    /// so this component owns whether the ending dialog is shown.
    /// </summary>
    private bool _isEnding;

    /// <summary>Within the countdown's own warning span.</summary>
    private bool IsEndingSoon => Countdown.Left is { } left && left <= BurnerCountdown.Warning;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        // Removes both handlers so the injected services no longer hold references to this
        // component once it is disposed.
        Countdown.Changed -= OnChanged;
        Session.Changed -= OnChanged;
    }

    protected override void OnInitialized()
    {
        Countdown.Changed += OnChanged;
        Session.Changed += OnChanged;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so a Changed event raised
    /// from another thread still re-renders correctly.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Session.IsTemporary)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "data-line");
            builder.AddAttribute(3, "data-temporary");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isEnding = true));
            // The text colour switches from accent to warning once the time left falls within
            // BurnerCountdown.Warning.
            builder.AddAttribute(5, "class", "focus-ring m-0 hidden min-w-0 cursor-pointer items-center gap-1.5 rounded-[6px] border-0 bg-transparent p-0 text-left font-sans text-callout font-medium phone:flex " + (IsEndingSoon ? "text-warning" : "text-accent"));
            builder.OpenComponent<Icon>(6);
            builder.AddComponentParameter(7, "Shape", "<line x1=\"10\" x2=\"14\" y1=\"2\" y2=\"2\" /> <line x1=\"12\" x2=\"15\" y1=\"14\" y2=\"11\" /> <circle cx=\"12\" cy=\"14\" r=\"8\" />");
            builder.AddComponentParameter(8, "Class", "size-4 shrink-0");
            builder.CloseComponent();
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "truncate");
            // Left is passed even when it is null; BurnerTime.Temporary formats whatever the
            // countdown currently holds.
            builder.AddContent(12, BurnerTime.Temporary(Countdown.Left));
            builder.CloseElement();
            builder.OpenComponent<Icon>(14);
            builder.AddComponentParameter(15, "Shape", "<path d=\"m9 18 6-6-6-6\" />");
            builder.AddComponentParameter(16, "Class", "size-3 shrink-0 opacity-60");
            builder.AddComponentParameter(17, "Stroke", 2.5);
            builder.CloseComponent();
            builder.CloseElement();
            // TemporaryEnd is always rendered beside the button, and IsOpen alone decides whether
            // it shows.
            builder.OpenComponent<TemporaryEnd>(19);
            builder.AddComponentParameter(20, "IsOpen", _isEnding);
            builder.AddComponentParameter(21, "OnClose", EventCallback.Factory.Create(this, () => _isEnding = false));
            builder.CloseComponent();
            // Returning here keeps a temporary session from also showing the burn warning below.
            return;
        }

        // A null Left means no burn is pending, so nothing is rendered.
        if (Countdown.Left is { } left)
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "m-0 hidden items-center gap-1.5 text-callout font-medium text-warning phone:flex");
            builder.AddAttribute(24, "data-line");
            builder.OpenComponent<Icon>(25);
            builder.AddComponentParameter(26, "Shape", "<line x1=\"10\" x2=\"14\" y1=\"2\" y2=\"2\" /> <line x1=\"12\" x2=\"15\" y1=\"14\" y2=\"11\" /> <circle cx=\"12\" cy=\"14\" r=\"8\" />");
            builder.AddComponentParameter(27, "Class", "size-4 shrink-0");
            builder.CloseComponent();
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "truncate");
            builder.AddContent(31, Messages.Format(Messages.Settings.BurnerBanner, BurnerTime.Of(left)));
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
