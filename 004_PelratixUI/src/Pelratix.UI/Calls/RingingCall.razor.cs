/*
 * Renders the one-to-one incoming-call screen inside a CallStage. The screen shows a sealed-call
 * line, the caller's Moon art, the title, an optional verification mark, the Status line and a row
 * of three CallControls. BuildRenderTree builds it all in one pass from the parameters and keeps
 * no state of its own, so each parent render with new values redraws it. The buttons only forward
 * clicks to OnDecline, OnWrite and OnAccept, and the parent decides what follows.
 */
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Calls;

/// <summary>
/// The 1:1 incoming-call screen (design/screens/calls/06): the ringing layout
/// with <b>Decline</b> / <b>Write</b> / <b>Accept</b>. <b>Status</b> is the
/// localized "Incoming voice call …" or "Incoming video call …" line.
/// </summary>
public class RingingCall : ComponentBase
{
    /// <summary>
    /// Added with AddContent, so it shows as encoded text, never as markup. The truncate class cuts
    /// a name too wide for the stage with an ellipsis.
    /// </summary>
    [Parameter, EditorRequired] public required string Title { get; set; }
    /// <summary>
    /// Both Moon instances get this same value, so the large and small art always draw from one
    /// seed.
    /// </summary>
    [Parameter, EditorRequired] public required string Seed { get; set; }

    /// <summary>Fingerprint verification, three-state:
    /// <c>true</c> verified, <c>false</c> unverified, <c>null</c> none.</summary>
    [Parameter] public bool? IsVerified { get; set; }

    /// <summary>
    /// Shown as given: this component does not choose voice or video wording, so the parent must
    /// pass the matching line.
    /// </summary>
    [Parameter, EditorRequired] public required string Status { get; set; }
    /// <summary>
    /// Each callback is handed to its CallControl. If the parent leaves one unset, it stays the
    /// default EventCallback, and a click on that control does nothing.
    /// </summary>
    [Parameter] public EventCallback OnDecline { get; set; }
    [Parameter] public EventCallback OnWrite { get; set; }
    [Parameter] public EventCallback OnAccept { get; set; }

    /// <summary>
    /// The whole screen is the ChildContent fragment of a single CallStage. The integer in each
    /// builder call is a sequence number that Blazor uses to match nodes between renders. The
    /// numbers must stay unique and ascending in code order, so a new node needs a fresh number
    /// rather than a renumbering of the rest.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CallStage>(0);
        builder.AddAttribute(1, nameof(CallStage.ChildContent), (RenderFragment)(stage =>
        {
            // Sealed call line, in the in-call style, above the art.
            stage.OpenElement(2, "span");
            stage.AddAttribute(3, "class",
                "-mt-3 inline-flex h-11 shrink-0 items-center gap-1 text-subheadline text-white/70 beside:mt-0 beside:h-8 beside:text-body");
            stage.OpenComponent<Icon>(4);
            stage.AddComponentParameter(5, nameof(Icon.Shape),
                "<rect width=\"18\" height=\"11\" x=\"3\" y=\"11\" rx=\"2\" ry=\"2\" /> <path d=\"M7 11V7a5 5 0 0 1 10 0v4\" />");
            stage.AddComponentParameter(6, nameof(Icon.Class), "size-3.5 shrink-0");
            stage.CloseComponent();
            stage.AddContent(7, Messages.Calls.SealedCall);
            stage.CloseElement();

            // This flex-1 spacer and the flex-[1.4] spacer before the controls share the spare
            // height in a 1 : 1.4 ratio. With 120px left over, for example, 50px go above the art
            // and 70px below the status.
            stage.AddMarkupContent(8, "\r\n    <span class=\"min-h-3 flex-1\"></span>\r\n    ");

            // The art: a faint halo behind a crescent with an etched rim.

            stage.OpenElement(9, "div");
            stage.AddAttribute(10, "class",
                "relative grid size-60 shrink-0 place-items-center beside:size-48");
            // Set on the art wrapper, this keeps the halo rings and both Moons out of the
            // accessibility tree, so only the text lines are announced.
            stage.AddAttribute(11, "aria-hidden", "true");
            stage.AddMarkupContent(12, "<span class=\"absolute size-[95%] rounded-full bg-white/20 opacity-60 blur-[28px]\"></span>\r\n        <span class=\"absolute inset-0 rounded-full border-[1.9px] border-solid border-white/8\"></span>\r\n        <span class=\"absolute inset-[10.5%] rounded-full border-[1.9px] border-solid border-white/14\"></span>\r\n        ");
            // Two Moons are always rendered and CSS picks one. The 134px one shows by default and
            // is hidden at the beside breakpoint, where the 108px one takes over.
            stage.OpenElement(13, "span");
            stage.AddAttribute(14, "class", "relative beside:hidden");
            stage.OpenComponent<Moon>(15);
            stage.AddComponentParameter(16, nameof(Moon.Seed), Seed);
            stage.AddComponentParameter(17, nameof(Moon.Size), 134);
            stage.AddComponentParameter(18, nameof(Moon.IsBare), true);
            stage.CloseComponent();
            stage.CloseElement();
            stage.AddMarkupContent(19, "\r\n        ");
            stage.OpenElement(20, "span");
            stage.AddAttribute(21, "class", "relative hidden beside:block");
            stage.OpenComponent<Moon>(22);
            stage.AddComponentParameter(23, nameof(Moon.Seed), Seed);
            stage.AddComponentParameter(24, nameof(Moon.Size), 108);
            stage.AddComponentParameter(25, nameof(Moon.IsBare), true);
            stage.CloseComponent();
            stage.CloseElement();
            stage.CloseElement();
            stage.AddMarkupContent(26, "\r\n    ");

            stage.OpenElement(27, "span");
            stage.AddAttribute(28, "class",
                "mt-6 max-w-full truncate text-profile-name font-bold text-white beside:mt-3.5 beside:text-[28px]/[34px]");
            stage.AddContent(29, Title);
            stage.CloseElement();

            // Verification mark next to the call status, verified pair or caution.
            if (IsVerified is { } verified)
            {
                // Reached only when IsVerified has a value; null skips the block and leaves no
                // mark or gap. Sequence numbers 30–36 belong to this block alone, so Blazor can
                // add or drop it without disturbing the status line after it.
                stage.OpenElement(30, "span");
                // true gives text-white/85, false gives text-warning. The icon and label below
                // switch on the same flag, so all three always agree.
                stage.AddAttribute(31, "class", "mt-1.5 inline-flex items-center gap-1 text-callout beside:mt-1 beside:text-body " +
                    (verified ? "text-white/85" : "text-warning"));
                stage.OpenComponent<Icon>(32);
                stage.AddComponentParameter(33, nameof(Icon.Shape), verified
                    ? "<path d=\"M3.85 8.62a4 4 0 0 1 4.78-4.77 4 4 0 0 1 6.74 0 4 4 0 0 1 4.78 4.78 4 4 0 0 1 0 6.74 4 4 0 0 1-4.77 4.78 4 4 0 0 1-6.75 0 4 4 0 0 1-4.78-4.77 4 4 0 0 1 0-6.76Z\" /> <path d=\"m16 9-5.5 5.5L8 12\" />"
                    : "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <line x1=\"12\" x2=\"12\" y1=\"8\" y2=\"12\" /> <line x1=\"12\" x2=\"12.01\" y1=\"16\" y2=\"16\" />");
                stage.AddComponentParameter(34, nameof(Icon.Class), "size-3.5 shrink-0");
                stage.AddComponentParameter(35, nameof(Icon.Stroke), 2.25);
                stage.CloseComponent();
                // Chooses Messages.Common.Verified or Unverified to match the colour chosen above.
                stage.AddContent(36, verified ? Messages.Common.Verified : Messages.Common.Unverified);
                stage.CloseElement();
            }

            stage.OpenElement(37, "span");
            stage.AddAttribute(38, "class",
                "mt-1.5 text-[17px]/[22px] text-white/60 beside:mt-1 beside:text-[14px]/[18px]");
            stage.AddContent(39, Status);
            stage.CloseElement();

            // Room before the controls.
            stage.AddMarkupContent(40, "\r\n    <span class=\"min-h-3 flex-[1.4]\"></span>\r\n    ");
            stage.OpenElement(41, "div");
            // phone:gap-6 spaces the three controls only at the phone breakpoint; elsewhere
            // CallControl's own layout sets the distance.
            stage.AddAttribute(42, "class", "flex shrink-0 items-start justify-center pb-7 phone:gap-6");
            stage.OpenComponent<CallControl>(43);
            stage.AddComponentParameter(44, nameof(CallControl.Shape),
                "<path d=\"M10.1 13.9a14 14 0 0 0 3.732 2.668 1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2 18 18 0 0 1-12.728-5.272\" /> <path d=\"M22 2 2 22\" /> <path d=\"M4.76 13.582A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 .244.473\" />");
            // Decline uses the Danger tone and Accept the Accept tone. Write sets no Tone, so it
            // keeps whatever default CallControl has.
            stage.AddComponentParameter(45, nameof(CallControl.Tone), CallTone.Danger);
            stage.AddComponentParameter(46, nameof(CallControl.Label), Messages.Calls.Decline);
            // Forwards the parent's OnDecline to the control with this component as the receiver;
            // the Write and Accept controls below are wired the same way.
            stage.AddComponentParameter(47, nameof(CallControl.OnClick), EventCallback.Factory.Create(this, OnDecline));
            stage.CloseComponent();
            stage.AddMarkupContent(48, "\r\n        ");
            stage.OpenComponent<CallControl>(49);
            stage.AddComponentParameter(50, nameof(CallControl.Shape),
                "<path d=\"M2.992 16.342a2 2 0 0 1 .094 1.167l-1.065 3.29a1 1 0 0 0 1.236 1.168l3.413-.998a2 2 0 0 1 1.099.092 10 10 0 1 0-4.777-4.719\" />");
            stage.AddComponentParameter(51, nameof(CallControl.Label), Messages.Calls.Write);
            stage.AddComponentParameter(52, nameof(CallControl.OnClick), EventCallback.Factory.Create(this, OnWrite));
            stage.CloseComponent();
            stage.AddMarkupContent(53, "\r\n        ");
            stage.OpenComponent<CallControl>(54);
            stage.AddComponentParameter(55, nameof(CallControl.Shape),
                "<path d=\"M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 6.392 6.384\" />");
            stage.AddComponentParameter(56, nameof(CallControl.Tone), CallTone.Accept);
            stage.AddComponentParameter(57, nameof(CallControl.Label), Messages.Calls.Accept);
            stage.AddComponentParameter(58, nameof(CallControl.OnClick), EventCallback.Factory.Create(this, OnAccept));
            stage.CloseComponent();
            stage.CloseElement();
        }));
        builder.CloseComponent();
    }
}
