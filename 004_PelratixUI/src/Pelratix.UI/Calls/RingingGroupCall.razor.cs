/*
 * Renders the group incoming-call screen inside a CallStage. It keeps the sealed-call line and
 * control row of the one-to-one screen, but draws a MoonGroup built from the members' seeds, adds
 * the Who line and picks the status text from IsVideo. IsVideo also changes the first accept label
 * and adds a fourth control that accepts with the camera. When HasRoom is false, a Full line
 * appears and every accept control is disabled, while Decline and Write stay usable. No state is
 * kept; each parent render rebuilds the tree from the parameters.
 */
using System.Collections.Generic;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Calls;

/// <summary>
/// The group incoming-call screen (design/screens/groups/10): <b>Decline</b> /
/// <b>Write</b> / <b>Accept</b>, plus an accept-with-camera button for a video call.
/// </summary>
public class RingingGroupCall : ComponentBase
{
    /// <summary>
    /// Written as encoded text and truncated with an ellipsis when it is wider than the stage.
    /// </summary>
    [Parameter, EditorRequired] public required string Title { get; set; }

    /// <summary>Seeds for the member Moons.</summary>
    [Parameter, EditorRequired] public required IReadOnlyList<string> Seeds { get; set; }

    /// <summary>"Alice is calling", already formatted by the page.</summary>
    [Parameter, EditorRequired] public required string Who { get; set; }

    /// <summary>
    /// false, the default, gives the IncomingCall status and one accept control labelled
    /// Calls.Accept. true gives IncomingVideo, relabels that control AcceptVoice, and adds the
    /// AcceptVideo control.
    /// </summary>
    [Parameter] public bool IsVideo { get; set; }
    [Parameter] public EventCallback OnDecline { get; set; }
    [Parameter] public EventCallback OnWrite { get; set; }
    /// <summary>
    /// Wired to the first accept control whatever IsVideo is, so on a voice call it is the only
    /// accept handler. OnAcceptVideo fires only from the control added when IsVideo is true.
    /// </summary>
    [Parameter] public EventCallback OnAcceptVoice { get; set; }
    [Parameter] public EventCallback OnAcceptVideo { get; set; }

    /// <summary>Whether there is room to join; if not, the accept buttons go
    /// inert and a line says why.</summary>
    [Parameter] public bool HasRoom { get; set; } = true;

    /// <summary>
    /// Sequence numbers follow the same rule as any render tree: unique, ascending in code order,
    /// and never shifted when a node is added.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CallStage>(0);
        builder.AddAttribute(1, nameof(CallStage.ChildContent), (RenderFragment)(stage =>
        {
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

            stage.AddMarkupContent(8, "\r\n    <span class=\"min-h-3 flex-1\"></span>\r\n    ");
            stage.OpenElement(9, "div");
            // Unlike the one-to-one screen, the wrapper has no aria-hidden and gets size-60 only
            // at the phone breakpoint. The rings are hidden below phone and each ring carries its
            // own aria-hidden, so the MoonGroup is left exposed to assistive technology.
            stage.AddAttribute(10, "class", "relative grid shrink-0 place-items-center phone:size-60");
            stage.AddMarkupContent(11, "<span class=\"absolute hidden size-[95%] rounded-full bg-white/20 opacity-60 blur-[28px] phone:block\" aria-hidden=\"true\"></span>\r\n        <span class=\"absolute inset-0 hidden rounded-full border-[1.9px] border-solid border-white/8 phone:block\" aria-hidden=\"true\"></span>\r\n        <span class=\"absolute inset-[10.5%] hidden rounded-full border-[1.9px] border-solid border-white/14 phone:block\" aria-hidden=\"true\"></span>\r\n        ");
            stage.OpenElement(12, "span");
            stage.AddAttribute(13, "class", "relative beside:hidden");
            // Two MoonGroups share one Seeds list. The 150px group is hidden at beside, where the
            // 120px group shows instead.
            stage.OpenComponent<MoonGroup>(14);
            stage.AddComponentParameter(15, nameof(MoonGroup.Seeds), Seeds);
            stage.AddComponentParameter(16, nameof(MoonGroup.Size), 150);
            stage.CloseComponent();
            stage.CloseElement();
            stage.AddMarkupContent(17, "\r\n        ");
            stage.OpenElement(18, "span");
            stage.AddAttribute(19, "class", "relative hidden beside:block");
            stage.OpenComponent<MoonGroup>(20);
            stage.AddComponentParameter(21, nameof(MoonGroup.Seeds), Seeds);
            stage.AddComponentParameter(22, nameof(MoonGroup.Size), 120);
            stage.CloseComponent();
            stage.CloseElement();
            stage.CloseElement();
            stage.AddMarkupContent(23, "\r\n    ");

            stage.OpenElement(24, "span");
            // The classes run the other way from the one-to-one screen: the base values are the
            // compact ones, and phone: enlarges the margin and text.
            stage.AddAttribute(25, "class",
                "mt-3.5 max-w-full truncate text-[28px]/[34px] font-bold text-white phone:mt-6 phone:text-profile-name");
            stage.AddContent(26, Title);
            stage.CloseElement();
            stage.AddMarkupContent(27, "\r\n    ");

            stage.OpenElement(28, "span");
            stage.AddAttribute(29, "class",
                "mt-1 max-w-full text-body text-white/85 phone:mt-1.5 phone:text-callout");
            // Shown as plain text exactly as the parent formatted it; no name is inserted here.
            stage.AddContent(30, Who);
            stage.CloseElement();
            stage.AddMarkupContent(31, "\r\n    ");

            stage.OpenElement(32, "span");
            stage.AddAttribute(33, "class", "mt-1 text-[14px]/[18px] text-white/60 phone:mt-1.5 phone:text-[17px]/[22px]");
            // Picks Messages.Groups.IncomingVideo or IncomingCall from IsVideo, so the status and
            // the accept controls always describe the same call type.
            stage.AddContent(34, IsVideo ? Messages.Groups.IncomingVideo : Messages.Groups.IncomingCall);
            stage.CloseElement();

            // Why the accept buttons are idle.
            if (!HasRoom)
            {
                // Present only when HasRoom is false, with its own sequence numbers 35–38.
                // role="status" lets screen readers announce the Full message when it appears.
                stage.OpenElement(35, "span");
                stage.AddAttribute(36, "class", "mt-2 text-body text-warning");
                stage.AddAttribute(37, "role", "status");
                stage.AddContent(38, Messages.Groups.Full);
                stage.CloseElement();
            }

            // Together with the flex-1 spacer above the art, this gives the same 1 : 1.4 split of
            // spare height as the one-to-one screen.
            stage.AddMarkupContent(39, "<span class=\"min-h-3 flex-[1.4]\"></span>\r\n    ");
            // Decline, Write, Accept; the video button joins with a video call.
            stage.OpenElement(40, "div");
            // gap-1.5 by default and no gap at phone, unlike the one-to-one row; the optional
            // fourth control shares the same row.
            stage.AddAttribute(41, "class", "flex shrink-0 items-start justify-center gap-1.5 pb-7 phone:gap-0");
            stage.OpenComponent<CallControl>(42);
            stage.AddComponentParameter(43, nameof(CallControl.Shape),
                "<path d=\"M10.1 13.9a14 14 0 0 0 3.732 2.668 1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2 18 18 0 0 1-12.728-5.272\" /> <path d=\"M22 2 2 22\" /> <path d=\"M4.76 13.582A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 .244.473\" />");
            stage.AddComponentParameter(44, nameof(CallControl.Tone), CallTone.Danger);
            stage.AddComponentParameter(45, nameof(CallControl.Label), Messages.Calls.Decline);
            stage.AddComponentParameter(46, nameof(CallControl.OnClick), EventCallback.Factory.Create(this, OnDecline));
            stage.CloseComponent();
            stage.AddMarkupContent(47, "\r\n        ");
            stage.OpenComponent<CallControl>(48);
            stage.AddComponentParameter(49, nameof(CallControl.Shape),
                "<path d=\"M2.992 16.342a2 2 0 0 1 .094 1.167l-1.065 3.29a1 1 0 0 0 1.236 1.168l3.413-.998a2 2 0 0 1 1.099.092 10 10 0 1 0-4.777-4.719\" />");
            stage.AddComponentParameter(50, nameof(CallControl.Label), Messages.Calls.Write);
            stage.AddComponentParameter(51, nameof(CallControl.OnClick), EventCallback.Factory.Create(this, OnWrite));
            stage.CloseComponent();
            stage.AddMarkupContent(52, "\r\n        ");
            stage.OpenComponent<CallControl>(53);
            stage.AddComponentParameter(54, nameof(CallControl.Shape),
                "<path d=\"M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 6.392 6.384\" />");
            stage.AddComponentParameter(55, nameof(CallControl.Tone), CallTone.Accept);
            // Follows HasRoom directly, so a full call disables this control and, on a video call,
            // the camera control too; Decline and Write have no such flag.
            stage.AddComponentParameter(56, nameof(CallControl.IsDisabled), !HasRoom);
            stage.AddComponentParameter(57, nameof(CallControl.Label),
                IsVideo ? Messages.Groups.AcceptVoice : Messages.Calls.Accept);
            stage.AddComponentParameter(58, nameof(CallControl.OnClick), EventCallback.Factory.Create(this, OnAcceptVoice));
            stage.CloseComponent();
            if (IsVideo)
            {
                // Added only on a video call, with sequence numbers 59–64 reserved so its
                // appearance does not shift the other controls' diffing.
                stage.OpenComponent<CallControl>(59);
                stage.AddComponentParameter(60, nameof(CallControl.Shape),
                    "<path d=\"m16 13 5.223 3.482a.5.5 0 0 0 .777-.416V7.87a.5.5 0 0 0-.752-.432L16 10.5\" /> <rect x=\"2\" y=\"6\" width=\"14\" height=\"12\" rx=\"2\" />");
                stage.AddComponentParameter(61, nameof(CallControl.Tone), CallTone.Accept);
                stage.AddComponentParameter(62, nameof(CallControl.IsDisabled), !HasRoom);
                stage.AddComponentParameter(63, nameof(CallControl.Label), Messages.Groups.AcceptVideo);
                stage.AddComponentParameter(64, nameof(CallControl.OnClick), EventCallback.Factory.Create(this, OnAcceptVideo));
                stage.CloseComponent();
            }
            stage.CloseElement();
        }));
        builder.CloseComponent();
    }
}
