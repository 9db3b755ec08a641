/*
 * Renders a voice call screen by building its render tree by hand: a CallStage that holds a
 * header, an orb, details, controls and an audio element, plus a device Menu rendered beside the
 * stage. When Check is set the screen switches to a compact layout with a VerifyCard, and the
 * header and details change their markup for phone widths. The speaker control captures an element
 * reference. OpenDevices invokes OnDevices, raises a flag and re-renders, and OnAfterRenderAsync
 * then opens the menu anchored to that element. Device picks return to the parent as device ids
 * through OnMicrophone or OnSpeaker.
 */
using System.Globalization;
using Pelratix.Client.Media;
using Pelratix.Core.Identities;
using Pelratix.UI.Contacts;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Calls;

public class VoiceCall : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute to every element this component opens, so the component's scoped
    /// styles match them.
    /// </summary>
    private const string Scope = "b-glmq6n8ne8";

    /// <summary>
    /// The shape constants are SVG inner markup passed as the Shape parameter to Icon, RoundButton
    /// and CallControl.
    /// </summary>
    private const string ChevronDownShape = "<path d=\"m6 9 6 6 6-6\" />";

    private const string LockShape =
        "<rect width=\"18\" height=\"11\" x=\"3\" y=\"11\" rx=\"2\" ry=\"2\" /> <path d=\"M7 11V7a5 5 0 0 1 10 0v4\" />";

    private const string BadgeCheckShape =
        "<path d=\"M3.85 8.62a4 4 0 0 1 4.78-4.77 4 4 0 0 1 6.74 0 4 4 0 0 1 4.78 4.78 4 4 0 0 1 0 6.74 4 4 0 0 1-4.77 4.78 4 4 0 0 1-6.75 0 4 4 0 0 1-4.78-4.77 4 4 0 0 1 0-6.76Z\" /> <path d=\"m16 9-5.5 5.5L8 12\" />";

    private const string TriangleAlertShape =
        "<path d=\"m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3\" /> <path d=\"M12 9v4\" /> <path d=\"M12 17h.01\" />";

    private const string AudioLinesShape =
        "<path d=\"M2 10v3\" /> <path d=\"M6 6v11\" /> <path d=\"M10 3v18\" /> <path d=\"M14 8v7\" /> <path d=\"M18 5v13\" /> <path d=\"M22 10v3\" />";

    private const string MicOffShape =
        "<path d=\"M12 19v3\" /> <path d=\"M15 9.34V5a3 3 0 0 0-5.68-1.33\" /> <path d=\"M16.95 16.95A7 7 0 0 1 5 12v-2\" /> <path d=\"M18.89 13.23A7 7 0 0 0 19 12v-2\" /> <path d=\"m2 2 20 20\" /> <path d=\"M9 9v3a3 3 0 0 0 5.12 2.12\" />";

    private const string MicShape =
        "<path d=\"M12 19v3\" /> <path d=\"M19 10v2a7 7 0 0 1-14 0v-2\" /> <rect x=\"9\" y=\"2\" width=\"6\" height=\"13\" rx=\"3\" />";

    private const string SpeakerShape =
        "<path d=\"M11 4.702a.705.705 0 0 0-1.203-.498L6.413 7.587A1.4 1.4 0 0 1 5.416 8H3a1 1 0 0 0-1 1v6a1 1 0 0 0 1 1h2.416a1.4 1.4 0 0 1 .997.413l3.383 3.384A.705.705 0 0 0 11 19.298z\" /> <path d=\"M16 9a5 5 0 0 1 0 6\" /> <path d=\"M19.364 18.364a9 9 0 0 0 0-12.728\" />";

    private const string VideoShape =
        "<path d=\"m16 13 5.223 3.482a.5.5 0 0 0 .777-.416V7.87a.5.5 0 0 0-.752-.432L16 10.5\" /> <rect x=\"2\" y=\"6\" width=\"14\" height=\"12\" rx=\"2\" />";

    private const string PhoneOffShape =
        "<path d=\"M10.1 13.9a14 14 0 0 0 3.732 2.668 1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2 18 18 0 0 1-12.728-5.272\" /> <path d=\"M22 2 2 22\" /> <path d=\"M4.76 13.582A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 .244.473\" />";

    /// <summary>
    /// Static markup gets no attributes from the builder, so each span carries the scope attribute
    /// written literally.
    /// </summary>
    private const string OrbRingsMarkup =
        "<span class=\"glow absolute size-[95%] rounded-full bg-white/20 blur-[28px]\" aria-hidden=\"true\" b-glmq6n8ne8></span>"
        + "<span class=\"ring absolute inset-0 rounded-full border-[1.9px] border-solid border-white/8\" aria-hidden=\"true\" b-glmq6n8ne8></span>"
        + "<span class=\"ring inner absolute inset-[10.5%] rounded-full border-[1.9px] border-solid border-white/14\" aria-hidden=\"true\" b-glmq6n8ne8></span>";

    [Parameter] [EditorRequired] public required string Title { get; set; }
    [Parameter] [EditorRequired] public required string Seed { get; set; }
    [Parameter] [EditorRequired] public required string Transport { get; set; }
    [Parameter] [EditorRequired] public required string Status { get; set; }
    /// <summary>
    /// Null hides the verified badge. False also shows the verify-by-voice button, but only when
    /// Check is null and OnVerify has a delegate.
    /// </summary>
    [Parameter] public bool? IsVerified { get; set; }
    [Parameter] public bool IsWaiting { get; set; }
    /// <summary>
    /// Only reaches the markup through LevelText, which clamps it to the range 0 to 0.6.
    /// </summary>
    [Parameter] public double Level { get; set; }
    [Parameter] public bool IsMuted { get; set; }
    /// <summary>
    /// HasChoice decides whether the speaker control opens the device menu, and the two lists fill
    /// that menu.
    /// </summary>
    [Parameter] public CallDevices Devices { get; set; } = CallDevices.None;
    /// <summary>
    /// When set, the layout turns compact: smaller orb, collapsed top spacer, no verified badge or
    /// verify button, and a VerifyCard for this number.
    /// </summary>
    [Parameter] public ReadAloud? Check { get; set; }
    [Parameter] public EventCallback OnVerify { get; set; }
    [Parameter] public EventCallback OnDevices { get; set; }
    /// <summary>
    /// Receives the Id of the chosen microphone; OnSpeaker works the same way for speakers.
    /// </summary>
    [Parameter] public EventCallback<string> OnMicrophone { get; set; }
    [Parameter] public EventCallback<string> OnSpeaker { get; set; }
    [Parameter] public EventCallback OnMinimise { get; set; }
    [Parameter] public EventCallback OnMute { get; set; }
    [Parameter] public EventCallback OnVideo { get; set; }
    [Parameter] public EventCallback OnEnd { get; set; }

    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it is null until the first render
    /// completes.
    /// </summary>
    private Menu? _menu;
    /// <summary>
    /// Captured only while Devices.HasChoice renders the speaker wrapper span, and used as the
    /// menu's anchor.
    /// </summary>
    private ElementReference _audio;
    /// <summary>
    /// Raised by OpenDevices and consumed by the next OnAfterRenderAsync, so each click opens the
    /// menu once.
    /// </summary>
    private bool _isOpening;

    /// <summary>
    /// Opening waits until after a render, so the menu content reflects any Devices update from
    /// OnDevices and the anchor reference is current. The flag is cleared before awaiting
    /// OpenAsync, so a render during the await cannot open it again. While _menu is null the flag
    /// stays raised for a later render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_isOpening || _menu is null) return;
        _isOpening = false;
        await _menu.OpenAsync(_audio);
    }

    /// <summary>
    /// OnDevices is awaited first so the parent can refresh the device lists. StateHasChanged then
    /// forces the render whose after-render step opens the menu.
    /// </summary>
    private async Task OpenDevices()
    {
        await OnDevices.InvokeAsync();
        _isOpening = true;
        StateHasChanged();
    }

    /// <summary>
    /// The invariant culture keeps a '.' decimal separator for the CSS value whatever the user's
    /// locale. For example, 0.75 clamps to "0.600", -0.2 to "0.000", and 0.1234 gives "0.123".
    /// </summary>
    private string LevelText
        => Math.Clamp(Level, 0, 0.6).ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// The Menu is a sibling of CallStage, not a child. Its content is a render fragment, so it is
    /// rebuilt from the current Devices on each render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CallStage>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderStage);
        builder.CloseComponent();

        builder.OpenComponent<Menu>(2);
        builder.AddComponentParameter(3, "IsWide", true);
        builder.AddComponentParameter(4, "Label", Messages.Calls.Audio);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderDeviceMenu);
        builder.AddComponentReferenceCapture(6, value => _menu = (Menu)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each helper runs inside its own region, which gives it a separate sequence-number space, so
    /// every helper can count from 0 without clashing.
    /// </summary>
    private void RenderStage(RenderTreeBuilder builder)
    {
        builder.OpenRegion(0);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.OpenElement(1, "span");
        // The top spacer grows in the full layout but collapses to no height when Check is set.
        builder.AddAttribute(2, "class", "flex-1 " + (Check is null ? "min-h-3" : "max-h-0"));
        builder.AddAttribute(3, Scope);
        builder.CloseElement();

        builder.OpenRegion(4);
        RenderOrb(builder);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderDetails(builder);
        builder.CloseRegion();

        builder.OpenRegion(6);
        RenderControls(builder);
        builder.CloseRegion();

        // Static markup with a fixed id, emitted on every render.
        builder.AddMarkupContent(7, "<audio id=\"remote-media\" autoplay b-glmq6n8ne8></audio>");
    }

    /// <summary>
    /// The minimise button sits absolutely on the left while the centred line shows a lock and
    /// Transport. With Check set, phone widths hide that line and show a Title-and-Status stack.
    /// The stack is aria-hidden because RenderDetails keeps Title and Status as sr-only text, so
    /// screen readers hear them once.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relative -mt-3 flex h-11 w-full shrink-0 items-center justify-center beside:mt-0 beside:h-8");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "absolute left-0");
        builder.AddAttribute(5, Scope);
        builder.OpenComponent<RoundButton>(6);
        builder.AddComponentParameter(7, "Shape", ChevronDownShape);
        builder.AddComponentParameter(8, "Label", Messages.Calls.Minimise);
        builder.AddComponentParameter(9, "IsSmallBeside", true);
        // Wraps OnMinimise as a MouseEventArgs callback, with this component as its receiver.
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnMinimise));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "span");
        // When Check is null the concatenated null adds nothing, leaving only a trailing space in
        // the class.
        builder.AddAttribute(12, "class", "inline-flex items-center gap-1 text-subheadline text-white/70 beside:text-body " + (Check is null ? null : "phone:hidden"));
        builder.AddAttribute(13, Scope);
        RenderIcon(builder, 14, LockShape, "size-3.5 shrink-0");
        builder.AddContent(15, Transport);
        builder.CloseElement();

        if (Check is not null)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "hidden flex-col items-center phone:flex");
            builder.AddAttribute(18, "aria-hidden", "true");
            builder.AddAttribute(19, Scope);

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "max-w-[220px] truncate text-subheadline font-semibold text-white");
            builder.AddAttribute(22, Scope);
            builder.AddContent(23, Title);
            builder.CloseElement();

            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "inline-flex items-center gap-1 text-footnote text-white/70 tabular-nums");
            builder.AddAttribute(26, Scope);
            RenderIcon(builder, 27, LockShape, "size-3 shrink-0");
            builder.AddContent(28, Status);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The full layout renders two moons, 134 and 108, each shown at one breakpoint by its class.
    /// The compact layout renders one moon at 54 under a different sequence number, so switching
    /// layouts swaps the subtrees instead of patching one moon into the other.
    /// </summary>
    private void RenderOrb(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Either optional class piece can be null and concatenates as empty text.
        builder.AddAttribute(1, "class", "orb relative grid shrink-0 place-items-center " + (IsWaiting ? "is-waiting" : null) + " " + (Check is null ? "size-60 beside:size-48" : "size-24"));
        // Passes the clamped level to the orb's styles as a CSS custom property.
        builder.AddAttribute(2, "style", "--level:" + LevelText);
        builder.AddAttribute(3, Scope);
        builder.AddMarkupContent(4, OrbRingsMarkup);

        if (Check is null)
        {
            RenderMoon(builder, 5, "orb-moon relative beside:hidden", 134);
            RenderMoon(builder, 6, "orb-moon relative hidden beside:block", 108);
        }
        else
        {
            RenderMoon(builder, 7, "orb-moon relative", 54);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// With Check set, Title and Status become sr-only on phones because the header shows them
    /// there. The flex-[1.4] spacer pushes the verify button toward the bottom of the stage.
    /// </summary>
    private void RenderDetails(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "mt-6 max-w-full truncate text-profile-name font-bold text-white beside:mt-3.5 " + (Check is null ? null : "phone:sr-only"));
        builder.AddAttribute(2, Scope);
        builder.AddContent(3, Title);
        builder.CloseElement();

        // The pattern matches only a non-null IsVerified, so a null value renders no badge.
        if (IsVerified is bool isVerified && Check is null)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "mt-1.5 inline-flex items-center gap-1 text-callout beside:mt-1 beside:text-body " + (isVerified ? "text-white/85" : "text-warning"));
            builder.AddAttribute(6, Scope);
            // The badge passes an explicit stroke width of 2.25. Other icons omit it and keep
            // Icon's own default.
            RenderIcon(builder, 7, isVerified ? BadgeCheckShape : TriangleAlertShape, "size-3.5 shrink-0", 2.25);
            builder.AddContent(8, isVerified ? Messages.Common.Verified : Messages.Common.Unverified);
            builder.CloseElement();
        }

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "mt-1.5 min-h-[22px] text-[17px]/[22px] text-white/60 tabular-nums beside:mt-1 beside:min-h-[18px] beside:text-[14px]/[18px] " + (Check is null ? null : "phone:sr-only"));
        // Status carries role timer, so assistive tech treats the running text as a timer.
        builder.AddAttribute(11, "role", "timer");
        builder.AddAttribute(12, Scope);
        builder.AddContent(13, Status);
        builder.CloseElement();

        if (Check is { } check)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "mt-[22px] w-[calc(100%+16px)] max-w-[420px] text-left phone:mt-5");
            builder.AddAttribute(16, Scope);
            builder.OpenComponent<VerifyCard>(17);
            builder.AddComponentParameter(18, "Number", check.Number);
            // Re-creates the record's callbacks with this component as receiver before handing
            // them to VerifyCard.
            builder.AddComponentParameter(19, "OnMatch", EventCallback.Factory.Create(this, check.OnMatch));
            builder.AddComponentParameter(20, "OnMismatch", EventCallback.Factory.Create(this, check.OnMismatch));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.AddMarkupContent(21, "<span class=\"min-h-3 flex-[1.4]\" b-glmq6n8ne8></span>");

        if (IsVerified == false && Check is null && OnVerify.HasDelegate)
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "type", "button");
            builder.AddAttribute(24, "class", "focus-ring mb-7 inline-flex h-9 shrink-0 cursor-pointer items-center gap-2 rounded-full border border-solid border-white/16 bg-white/12 px-5 font-sans text-body font-semibold text-white transition hover:bg-white/18 phone:h-[50px] phone:gap-2.5 phone:px-7");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnVerify));
            builder.AddAttribute(26, Scope);
            RenderIcon(builder, 27, AudioLinesShape, "size-4 shrink-0 phone:size-5");
            builder.AddContent(28, Messages.Calls.VerifyByVoice);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The microphone control reports IsMuted as its on state and switches to the active tone and
    /// the crossed-out mic while muted.
    /// </summary>
    private void RenderControls(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex shrink-0 items-start justify-center gap-1.5 pb-7");
        builder.AddAttribute(2, Scope);

        builder.OpenComponent<CallControl>(3);
        builder.AddComponentParameter(4, "Shape", IsMuted ? MicOffShape : MicShape);
        builder.AddComponentParameter(5, "Tone", IsMuted ? CallTone.Active : CallTone.Default);
        builder.AddComponentParameter(6, "IsOn", (bool?)IsMuted);
        builder.AddComponentParameter(7, "Label", Messages.Calls.Microphone);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create(this, OnMute));
        builder.CloseComponent();

        // With a device choice, the speaker control sits inside a span whose reference becomes the
        // menu anchor, and its click runs OpenDevices.
        if (Devices.HasChoice)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "flex");
            builder.AddAttribute(11, Scope);
            // Re-captured on each render of this branch, so _audio points at the span currently in
            // the DOM.
            builder.AddElementReferenceCapture(12, reference => _audio = reference);
            builder.OpenComponent<CallControl>(13);
            builder.AddComponentParameter(14, "Shape", SpeakerShape);
            builder.AddComponentParameter(15, "Label", Messages.Calls.Audio);
            builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create(this, OpenDevices));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Without a choice, a disabled Speaker control is shown only on coarse pointers
            // outside the beside layout. The display-contents wrapper keeps the span out of the
            // flex layout.
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "contents pointer-fine:hidden beside:hidden");
            builder.AddAttribute(19, Scope);
            builder.OpenComponent<CallControl>(20);
            builder.AddComponentParameter(21, "Shape", SpeakerShape);
            builder.AddComponentParameter(22, "Label", Messages.Calls.Speaker);
            builder.AddComponentParameter(23, "IsDisabled", true);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenComponent<CallControl>(24);
        builder.AddComponentParameter(25, "Shape", VideoShape);
        builder.AddComponentParameter(26, "Label", Messages.Calls.VideoKind);
        // The video control stays visible but disabled while no OnVideo handler is bound.
        builder.AddComponentParameter(27, "IsDisabled", !OnVideo.HasDelegate);
        builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create(this, OnVideo));
        builder.CloseComponent();

        builder.OpenComponent<CallControl>(29);
        builder.AddComponentParameter(30, "Shape", PhoneOffShape);
        builder.AddComponentParameter(31, "Tone", CallTone.Danger);
        builder.AddComponentParameter(32, "Label", Messages.Calls.End);
        builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create(this, OnEnd));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The separator appears only when both groups have entries. With both lists empty the menu has
    /// no content.
    /// </summary>
    private void RenderDeviceMenu(RenderTreeBuilder builder)
    {
        var hasMicrophones = Devices.Microphones.Count > 0;
        var hasSpeakers = Devices.Speakers.Count > 0;

        if (hasMicrophones)
        {
            RenderDeviceGroup(builder, 0, Messages.Calls.Microphones,
                "px-2.5 pt-1.5 pb-1 text-subheadline font-semibold text-label-secondary",
                Devices.Microphones, Devices.Microphone, OnMicrophone);
        }

        if (hasMicrophones && hasSpeakers)
        {
            builder.OpenComponent<MenuSeparator>(1);
            builder.CloseComponent();
        }

        if (hasSpeakers)
        {
            // The speaker group reuses the Speaker label, and its heading class adds first-letter
            // uppercase.
            RenderDeviceGroup(builder, 2, Messages.Calls.Speaker,
                "px-2.5 pt-1.5 pb-1 text-subheadline font-semibold text-label-secondary first-letter:uppercase",
                Devices.Speakers, Devices.Speaker, OnSpeaker);
        }
    }

    /// <summary>
    /// The label serves twice: as the group's aria-label and as a visible heading hidden from
    /// assistive tech, so it is announced once. Items carry no keys, so Blazor matches them by
    /// position when the list changes.
    /// </summary>
    private void RenderDeviceGroup(RenderTreeBuilder builder, int sequence, string label, string headingClass,
        IEnumerable<AudioDevice> devices, string? selected, EventCallback<string> onSelect)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "role", "group");
        builder.AddAttribute(2, "aria-label", label);
        builder.AddAttribute(3, "class", "flex flex-col");
        builder.AddAttribute(4, Scope);

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", headingClass);
        builder.AddAttribute(7, "aria-hidden", "true");
        builder.AddAttribute(8, Scope);
        builder.AddContent(9, label);
        builder.CloseElement();

        // Each lambda captures that iteration's device, so a click reports the Id of the item
        // clicked.
        foreach (var device in devices)
        {
            builder.OpenComponent<MenuItem>(10);
            // A null selected value leaves every item unchecked unless a device's Id is also null.
            builder.AddComponentParameter(11, "IsChecked", (bool?)(device.Id == selected));
            builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => onSelect.InvokeAsync(device.Id)));
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(content => content.AddContent(0, device.Label)));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs in its own region so callers can place it at any sequence number. Stroke is added only
    /// when provided.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string shape, string cssClass, double? stroke = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Shape", shape);
        builder.AddComponentParameter(2, "Class", cssClass);
        if (stroke is double value)
        {
            builder.AddComponentParameter(3, "Stroke", value);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every moon gets the same Seed and is rendered bare. Only its wrapper class and Size differ
    /// between calls.
    /// </summary>
    private void RenderMoon(RenderTreeBuilder builder, int sequence, string cssClass, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, Scope);
        builder.OpenComponent<Moon>(3);
        builder.AddComponentParameter(4, "Seed", Seed);
        builder.AddComponentParameter(5, "Size", size);
        builder.AddComponentParameter(6, "IsBare", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>To verify the call by voice, you read your safety number aloud and the other person checks it matches
    /// theirs.</summary>
    public sealed record ReadAloud(SafetyNumber Number, EventCallback OnMatch, EventCallback OnMismatch);
}
