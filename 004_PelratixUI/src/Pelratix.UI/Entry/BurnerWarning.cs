/*
 * Shows a notice for a burner that is close to ending and, on request, a confirmation before
 * erasing it. The injected BurnerCountdown drives the notice: the notice opens while IsWarningDue
 * holds and re-renders on each Changed. The countdown raises Changed every thirty seconds while a
 * burner runs, on Acknowledge, and when a running burner goes away. Both ways of closing the
 * notice acknowledge it. The erase button swaps the notice for a confirmation tracked by
 * _isConfirming. Temporary sessions get TemporaryEnd for this; other sessions get a blocking
 * dialog whose confirm button erases and navigates to the welcome route.
 */
namespace Pelratix.UI.Entry;

using Pelratix.Client.Sessions;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;

/// <summary>Shown once under ten minutes of a burner are left, offering to erase now ahead of the timer.</summary>
public class BurnerWarning : Microsoft.AspNetCore.Components.ComponentBase, System.IDisposable
{
    /// <summary>
    /// This is the scoped countdown registered by AddEntry, so this component shares it with
    /// anything else in the same scope that injects it.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject]
    private BurnerCountdown Countdown { get; set; } = default!;

    [Microsoft.AspNetCore.Components.Inject]
    private Session Session { get; set; } = default!;

    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.AspNetCore.Components.NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// True while the erase confirmation is open. It also keeps the notice closed so the two never
    /// show together. Cancelling sets it back to false, which reopens the notice if the warning is
    /// still due.
    /// </summary>
    private bool _isConfirming;

    /// <summary>
    /// The lead is empty when the session has no burner end time. Otherwise the end time, as
    /// Times.Clock renders it, goes into BurnerSoonLead through Messages.Format.
    /// </summary>
    private string Lead => this.Countdown.EndsAt is { } endsAt
        ? Messages.Format(Messages.Settings.BurnerSoonLead, Times.Clock(endsAt)) : string.Empty;

    /// <summary>
    /// The countdown is scoped and can outlive this component. Unsubscribing stops its timer from
    /// calling StateHasChanged on a disposed component, and stops the event from holding on to the
    /// component.
    /// </summary>
    public void Dispose() => this.Countdown.Changed -= this.OnChanged;

    /// <summary>
    /// Subscribing here rather than in a constructor guarantees the injected Countdown has already
    /// been set.
    /// </summary>
    protected override void OnInitialized() => this.Countdown.Changed += this.OnChanged;

    /// <summary>
    /// Changed can fire from the countdown's timer callback, off the renderer's context.
    /// InvokeAsync marshals the re-render back onto that context.
    /// </summary>
    private void OnChanged() => this.InvokeAsync(this.StateHasChanged);

    /// <summary>
    /// The erase is awaited before the flag is cleared and before navigation. If EraseAsync throws,
    /// the exception leaves the handler with the confirmation still open and no navigation taken.
    /// </summary>
    private async System.Threading.Tasks.Task EraseAsync()
    {
        await this.Session.EraseAsync(null, System.Threading.CancellationToken.None);
        this._isConfirming = false;
        // With replace: true the current history entry is swapped, so Back does not return to the
        // erased session's page. With forceLoad: false the navigation stays client-side.
        this.Navigation.NavigateTo("/welcome", forceLoad: false, replace: true);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Glass.Dialog>(0);
        // Open only while the warning is due and no confirmation is showing. The warning is due
        // when a burner has ten minutes or less left and has not been acknowledged. Each
        // thirty-second tick re-checks this, so the notice appears within one tick of crossing the
        // ten-minute mark.
        __builder.AddComponentParameter(1, "IsOpen", this.Countdown.IsWarningDue && !this._isConfirming);
        __builder.AddComponentParameter(2, "IsWide", true);
        __builder.AddComponentParameter(3, "IsSheet", true);
        __builder.AddComponentParameter(4, "IsTitleHidden", true);
        __builder.AddComponentParameter(5, "Title", Messages.Settings.BurnerSoon);
        // Closing the notice any way acknowledges it, just as the Understood button does.
        // IsAcknowledged then stays true until the session has no burner end time, which is when
        // the countdown resets it.
        __builder.AddComponentParameter(6, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, this.Countdown.Acknowledge));
        __builder.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
#pragma warning disable ASP0006, ASPLIB0002, MA0092, BL0006 // Component API
            __builder2.OpenElement(8, "div");
            __builder2.AddAttribute(9, "class", "flex flex-col items-center gap-3 text-center");
            __builder2.OpenComponent<Glass.Icon>(10);
            __builder2.AddComponentParameter(11, "Shape", "<line x1=\"10\" x2=\"14\" y1=\"2\" y2=\"2\" /> <line x1=\"12\" x2=\"15\" y1=\"14\" y2=\"11\" /> <circle cx=\"12\" cy=\"14\" r=\"8\" />");
            __builder2.AddComponentParameter(12, "Class", "size-11 text-warning");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(13, "\r\n        ");
            __builder2.OpenElement(14, "p");
            __builder2.AddAttribute(15, "class", "m-0 text-title2 text-label");
            // The same text is already passed as the dialog's Title, with IsTitleHidden set. This
            // visible copy is hidden from screen readers so the words are not announced twice.
            __builder2.AddAttribute(16, "aria-hidden", "true");
            __builder2.AddContent(17, Messages.Settings.BurnerSoon);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(18, "\r\n        ");
            __builder2.OpenElement(19, "p");
            __builder2.AddAttribute(20, "class", "m-0 text-body text-label-secondary");
            __builder2.AddContent(21, this.Lead);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(22, "\r\n    ");
            __builder2.OpenElement(23, "div");
            __builder2.AddAttribute(24, "class", "mt-4 flex flex-col gap-3");
            __builder2.OpenComponent<Glass.Button>(25);
            __builder2.AddComponentParameter(26, "Tone", ButtonTone.Primary);
            __builder2.AddComponentParameter(27, "IsMedium", true);
            __builder2.AddComponentParameter(28, "IsWide", true);
            __builder2.AddComponentParameter(29, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.Countdown.Acknowledge));
            __builder2.AddAttribute(30, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => __builder3.AddContent(31, Messages.Common.Understood)));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(32, "\r\n        ");
            __builder2.OpenComponent<Glass.Button>(33);
            __builder2.AddComponentParameter(34, "Tone", ButtonTone.Destructive);
            __builder2.AddComponentParameter(35, "IsMedium", true);
            __builder2.AddComponentParameter(36, "IsWide", true);
            // This only sets the flag. That closes the notice and opens whichever confirmation the
            // branch below picks.
            __builder2.AddComponentParameter(37, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this._isConfirming = true));
            __builder2.AddAttribute(38, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<Glass.Icon>(39);
                __builder3.AddComponentParameter(40, "Shape", "<path d=\"M10 11v6\" /> <path d=\"M14 11v6\" /> <path d=\"M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6\" /> <path d=\"M3 6h18\" /> <path d=\"M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2\" />");
                __builder3.AddComponentParameter(41, "Class", "size-5 shrink-0");
                __builder3.CloseComponent();
                __builder3.AddContent(42, Messages.Settings.EraseNow);
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
#pragma warning restore ASP0006, ASPLIB0002, MA0092, BL0006 // Component API
        }));
        __builder.CloseComponent();

        // Temporary sessions confirm through TemporaryEnd, which receives only the open flag and a
        // close handler. EraseAsync and the welcome navigation run only from the button in the
        // other branch.
        if (this.Session.IsTemporary)
        {
            __builder.OpenComponent<TemporaryEnd>(43);
            __builder.AddComponentParameter(44, "IsOpen", this._isConfirming);
            __builder.AddComponentParameter(45, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => this._isConfirming = false));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<Glass.Dialog>(46);
            __builder.AddComponentParameter(47, "IsOpen", this._isConfirming);
            __builder.AddComponentParameter(48, "IsBlocking", true);
            __builder.AddComponentParameter(49, "Title", Messages.Settings.EraseNowQuestion);
            __builder.AddComponentParameter(50, "Message", Messages.Settings.EraseNowLead);
            __builder.AddComponentParameter(51, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => this._isConfirming = false));
            __builder.AddAttribute(52, "Buttons", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<Glass.Button>(53);
                __builder2.AddComponentParameter(54, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this._isConfirming = false));
                __builder2.AddAttribute(55, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => __builder3.AddContent(56, Messages.Common.Cancel)));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(57, "\r\n            ");
                __builder2.OpenComponent<Glass.Button>(58);
                __builder2.AddComponentParameter(59, "Tone", ButtonTone.Danger);
                // This is the one button here that erases the session. Cancel and closing both
                // only clear the flag, which brings the notice back if it is still due.
                __builder2.AddComponentParameter(60, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.EraseAsync));
                __builder2.AddAttribute(61, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => __builder3.AddContent(62, Messages.Settings.EraseNow)));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
