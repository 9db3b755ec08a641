/*
 * Shows a warning sheet when the burner session is close to ending, and lets the person either
 * acknowledge it or erase the session at once. The injected countdown supplies whether the warning
 * is due, when the burner ends and a Changed event, and this component re-renders on each Changed.
 * Acknowledging goes to the countdown, so the sheet stays shut on later ticks. Erasing takes two
 * steps: the warning's erase button only opens a blocking confirmation, and only its Danger button
 * erases the session and leaves for the welcome page.
 */
using Pelratix.Client.Sessions;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.SignIn;

/// <summary>Says a burner is about to fall, so the end of one is not the silence it was.</summary>
public class BurnerWarning : ComponentBase, IDisposable
{
    /// <summary>
    /// True while the erase confirmation is up. It both opens the second dialog and holds the
    /// warning shut, so the two sheets are never open together. Cancelling or closing the
    /// confirmation resets it, as does a finished erase.
    /// </summary>
    private bool _isConfirming;

    /// <summary>
    /// The single source of IsWarningDue, EndsAt and the Changed event that drives re-rendering
    /// here.
    /// </summary>
    [Inject] private BurnerCountdown Countdown { get; set; } = null!;

    [Inject] private Session Session { get; set; } = null!;

    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>When the burner ends, told in the warning's lead.</summary>
    private string Lead
        => Countdown.EndsAt is { } endsAt
            ? Messages.Format(Messages.Settings.BurnerSoonLead, Times.Clock(endsAt))
            : string.Empty;

    /// <summary>
    /// The countdown keeps raising Changed from its timer while a burner runs. Without
    /// unsubscribing, it would keep calling into this component after disposal.
    /// </summary>
    public void Dispose()
    {
        Countdown.Changed -= OnChanged;
    }

    /// <summary>
    /// Subscribed here and removed in Dispose, so each instance holds exactly one handler for its
    /// lifetime.
    /// </summary>
    protected override void OnInitialized()
    {
        Countdown.Changed += OnChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Dialog>(0);
        // With 9 minutes left, no acknowledgement and no confirmation up, the warning is open.
        // After Acknowledge it stays shut for the rest of that burner, because the countdown
        // clears the acknowledgement only once no burner runs.
        __builder.AddComponentParameter(1, "IsOpen", Countdown.IsWarningDue && !_isConfirming);
        __builder.AddComponentParameter(2, "IsWide", true);
        __builder.AddComponentParameter(3, "IsSheet", true);
        __builder.AddComponentParameter(4, "IsTitleHidden", true);
        __builder.AddComponentParameter(5, "Title", Messages.Settings.BurnerSoon);
        // Dismissing the sheet counts as acknowledging, the same as the Understood button, so the
        // next 30-second tick does not reopen it.
        __builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, Countdown.Acknowledge));
        __builder.AddAttribute(7, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(8, "div");
            __builder2.AddAttribute(9, "class", "flex flex-col items-center gap-3 text-center");
            __builder2.OpenComponent<Icon>(10);
            __builder2.AddComponentParameter(11, "Shape", "<line x1=\"10\" x2=\"14\" y1=\"2\" y2=\"2\" /> <line x1=\"12\" x2=\"15\" y1=\"14\" y2=\"11\" /> <circle cx=\"12\" cy=\"14\" r=\"8\" />");
            __builder2.AddComponentParameter(12, "Class", "size-11 text-warning");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(13, "\r\n        ");
            __builder2.OpenElement(14, "p");
            __builder2.AddAttribute(15, "class", "m-0 text-title2 text-label");
            __builder2.AddAttribute(16, "aria-hidden", "true");
            __builder2.AddContent(17, Messages.Settings.BurnerSoon);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(18, "\r\n        ");
            __builder2.OpenElement(19, "p");
            __builder2.AddAttribute(20, "class", "m-0 text-body text-label-secondary");
            __builder2.AddContent(21, Lead);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(22, "\r\n    ");
            __builder2.OpenElement(23, "div");
            __builder2.AddAttribute(24, "class", "mt-4 flex flex-col gap-3");
            __builder2.OpenComponent<Button>(25);
            __builder2.AddComponentParameter(26, "Tone", ButtonTone.Primary);
            __builder2.AddComponentParameter(27, "IsMedium", true);
            __builder2.AddComponentParameter(28, "IsWide", true);
            __builder2.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Countdown.Acknowledge));
            __builder2.AddAttribute(30, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(31, Messages.Common.Understood);
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(32, "\r\n        ");
            __builder2.OpenComponent<Button>(33);
            __builder2.AddComponentParameter(34, "Tone", ButtonTone.Destructive);
            __builder2.AddComponentParameter(35, "IsMedium", true);
            __builder2.AddComponentParameter(36, "IsWide", true);
            // Nothing is erased here. Setting the flag hides the warning and opens the
            // confirmation dialog below.
            __builder2.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _isConfirming = true));
            __builder2.AddAttribute(38, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<Icon>(39);
                __builder3.AddComponentParameter(40, "Shape", "<path d=\"M10 11v6\" /> <path d=\"M14 11v6\" /> <path d=\"M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6\" /> <path d=\"M3 6h18\" /> <path d=\"M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2\" />");
                __builder3.AddComponentParameter(41, "Class", "size-5 shrink-0");
                __builder3.CloseComponent();
                __builder3.AddContent(42, Messages.Settings.EraseNow);
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(43, "\r\n\r\n");
        __builder.OpenComponent<Dialog>(44);
        // Blocking, so the erase has to be confirmed or cancelled explicitly.
        __builder.AddComponentParameter(45, "IsOpen", _isConfirming);
        __builder.AddComponentParameter(46, "IsBlocking", true);
        __builder.AddComponentParameter(47, "Title", Messages.Settings.EraseNowQuestion);
        __builder.AddComponentParameter(48, "Message", Messages.Settings.EraseNowLead);
        // Closing the confirmation clears the flag. If the warning is still due and
        // unacknowledged, it shows again.
        __builder.AddComponentParameter(49, "OnClose", EventCallback.Factory.Create(this, () => _isConfirming = false));
        __builder.AddAttribute(50, "Buttons", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<Button>(51);
            // Cancel clears the flag, just as closing does.
            __builder2.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _isConfirming = false));
            __builder2.AddAttribute(53, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(54, Messages.Common.Cancel);
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(55, "\r\n        ");
            __builder2.OpenComponent<Button>(56);
            __builder2.AddComponentParameter(57, "Tone", ButtonTone.Danger);
            __builder2.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EraseAsync));
            __builder2.AddAttribute(59, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(60, Messages.Settings.EraseNow);
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }

    /// <summary>
    /// The erase is awaited before anything else. If it throws, the remaining steps are skipped and
    /// the confirmation stays open.
    /// </summary>
    private async Task EraseAsync()
    {
        await Session.EraseAsync(null, CancellationToken.None);
        _isConfirming = false;
        // Passing true for replace swaps out the current history entry, so going back does not
        // return to the page of the erased session.
        Navigation.NavigateTo("/welcome", false, true);
    }

    /// <summary>
    /// Changed can come from Acknowledge on the UI side or from the countdown's timer callback,
    /// which may run off the renderer's synchronization context. InvokeAsync moves StateHasChanged
    /// onto that context.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
}
