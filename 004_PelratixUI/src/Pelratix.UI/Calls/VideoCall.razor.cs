/*
 * Renders the full-screen video call as a Blazor component whose render tree is built by hand
 * instead of from markup. The whole frame sits inside a CallStage. Its child content, BuildStage,
 * lays out these parts in order: the remote video (or a moon while ringing or while the peer's
 * camera is off), the title and status header, the self view, an optional weak-connection badge
 * and the control row. Output depends only on the parameters, and the component raises its five
 * callbacks when the matching controls are clicked. BuildMoon is shared by every moon and uses
 * sequence numbers after the one it is given, so each caller leaves a gap.
 */
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Calls;

/// <summary>
/// The video-call frame — the remote frame is the stage, the chrome laid over it.
/// While the peer has declined the camera (<see cref="IsPeerVideoOn"/>) their stage
/// holds the moon instead — blurred in a frame — and on the <c>beside</c> layout
/// a smaller moon takes its place.
/// </summary>
public class VideoCall : ComponentBase
{
    /// <summary>
    /// These are SVG markup strings passed as the Shape of the icon, round button and call controls
    /// below; those components draw them, and nothing here reads them.
    /// </summary>
    private const string MinimiseShape = "<path d=\"m6 9 6 6 6-6\" />";

    private const string LockShape =
        "<rect width=\"18\" height=\"11\" x=\"3\" y=\"11\" rx=\"2\" ry=\"2\" /> <path d=\"M7 11V7a5 5 0 0 1 10 0v4\" />";

    private const string SpinnerShape = "<path d=\"M21 12a9 9 0 1 1-6.219-8.56\" />";

    private const string MicOffShape =
        "<path d=\"M12 19v3\" /> <path d=\"M15 9.34V5a3 3 0 0 0-5.68-1.33\" /> <path d=\"M16.95 16.95A7 7 0 0 1 5 12v-2\" /> <path d=\"M18.89 13.23A7 7 0 0 0 19 12v-2\" /> <path d=\"m2 2 20 20\" /> <path d=\"M9 9v3a3 3 0 0 0 5.12 2.12\" />";

    private const string MicOnShape =
        "<path d=\"M12 19v3\" /> <path d=\"M19 10v2a7 7 0 0 1-14 0v-2\" /> <rect x=\"9\" y=\"2\" width=\"6\" height=\"13\" rx=\"3\" />";

    private const string FlipShape =
        "<path d=\"M11 19H4a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2h5\" /> <path d=\"M13 5h7a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2h-5\" /> <circle cx=\"12\" cy=\"12\" r=\"3\" /> <path d=\"m18 22-3-3 3-3\" /> <path d=\"m6 2 3 3-3 3\" />";

    private const string CameraOnShape =
        "<path d=\"m16 13 5.223 3.482a.5.5 0 0 0 .777-.416V7.87a.5.5 0 0 0-.752-.432L16 10.5\" /> <rect x=\"2\" y=\"6\" width=\"14\" height=\"12\" rx=\"2\" />";

    private const string CameraOffShape =
        "<path d=\"M10.66 6H14a2 2 0 0 1 2 2v2.5l5.248-3.062A.5.5 0 0 1 22 7.87v8.196\" /> <path d=\"M16 16a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h2\" /> <path d=\"m2 2 20 20\" />";

    private const string EndShape =
        "<path d=\"M10.1 13.9a14 14 0 0 0 3.732 2.668 1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2 18 18 0 0 1-12.728-5.272\" /> <path d=\"M22 2 2 22\" /> <path d=\"M4.76 13.582A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 .244.473\" />";

    /// <summary>
    /// Shown in the header and also formatted into the camera-off note on the peer's stage.
    /// </summary>
    [Parameter, EditorRequired]
    public required string Title { get; set; }

    /// <summary>
    /// Passed to every moon that stands for the peer; OwnSeed feeds only the self-view moon.
    /// </summary>
    [Parameter]
    public string? Seed { get; set; }

    /// <summary>True while our own camera is on; while off, the self view shows our moon.</summary>
    [Parameter]
    public bool IsCameraOn { get; set; } = true;

    /// <summary>True when the device has a camera at all — unlocks the camera control.</summary>
    [Parameter]
    public bool HasCamera { get; set; } = true;

    /// <summary>
    /// True while the peer has the camera on. A peer who declined the video share
    /// has no frame to send, so their stage holds the moon instead of their feed.
    /// Defaults on.
    /// </summary>
    [Parameter]
    public bool IsPeerVideoOn { get; set; } = true;

    /// <summary>True while ringing — the self view fills the stage under the peer's moon.</summary>
    [Parameter]
    public bool IsWaiting { get; set; }

    /// <summary>
    /// Rendered in the header inside a span with role timer.
    /// </summary>
    [Parameter, EditorRequired]
    public required string Status { get; set; }

    [Parameter]
    public string? OwnSeed { get; set; }

    /// <summary>
    /// Selects the mic shape and tone, and is passed as IsOn, so the control reads as on while
    /// muted.
    /// </summary>
    [Parameter]
    public bool IsMuted { get; set; }

    /// <summary>True while the connection is weak; shows the frozen-video and weak-connection notes.</summary>
    [Parameter]
    public bool IsWeak { get; set; }

    /// <summary>
    /// Raised by the header's round button, which gets it wrapped as a MouseEventArgs callback with
    /// this component as receiver.
    /// </summary>
    [Parameter]
    public EventCallback OnMinimise { get; set; }

    [Parameter]
    public EventCallback OnMute { get; set; }

    [Parameter]
    public EventCallback OnFlip { get; set; }

    [Parameter]
    public EventCallback OnCamera { get; set; }

    [Parameter]
    public EventCallback OnEnd { get; set; }

    /// <summary>
    /// The peer counts as off only once ringing is over. Example: IsWaiting true and IsPeerVideoOn
    /// false give false, so the stage stays day and the ringing moon shows. When IsWaiting turns
    /// false, the same inputs give true, which turns the stage to night and shows the camera-off
    /// moon.
    /// </summary>
    private bool IsPeerOff => !IsWaiting && !IsPeerVideoOn;

    /// <summary>
    /// While ringing, the self view fills the stage at z-1, below the z-2 moon and chrome.
    /// Otherwise it becomes a 120 by 173 pixel tile, 16px in from the top right, pushed further by
    /// the safe-area variables.
    /// </summary>
    private string SelfClasses => IsWaiting
        ? "absolute inset-0 z-1 overflow-hidden"
        : "absolute top-[calc(16px+var(--safe-top))] right-[calc(16px+var(--safe-end))] z-2 "
          + "h-[173px] w-[120px] overflow-hidden rounded-[14px] border border-solid "
          + "border-white/20 bg-(--a-water-bg-elevated)";

    /// <summary>
    /// Every sequence number here is a fixed literal rising through the code, so Blazor's diff can
    /// match frames between renders; any new frame needs a number not yet used.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CallStage>(0);
        builder.AddComponentParameter(1, "IsVideo", true);
        // IsNight follows IsPeerOff, so the stage changes look only when the peer's feed is
        // replaced by the moon.
        builder.AddComponentParameter(2, "IsNight", IsPeerOff);
        // BuildStage converts to RenderFragment as a method group, so it runs whenever CallStage
        // renders its child content and reads the parameters current at that moment.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildStage);
        builder.CloseComponent();
    }

    private void BuildStage(RenderTreeBuilder builder)
    {
        // Later siblings come later in the DOM, but the z classes on each part decide which layer
        // sits on top.
        BuildRemote(builder);
        BuildHeader(builder);
        BuildSelf(builder);

        // The badge appears only once ringing is over. When IsWeak is true and the peer's video is
        // showing, the frozen note in BuildRemote appears as well as this badge.
        if (IsWeak && !IsWaiting)
        {
            BuildWeakBadge(builder);
        }

        BuildControls(builder);
    }

    private void BuildRemote(RenderTreeBuilder builder)
    {
        // The remote video element is always emitted and only made invisible, so the element with
        // id remote-media stays in the DOM in every state. When visible, the class ends in a
        // trailing space because null concatenates as empty.
        builder.OpenElement(4, "video");
        builder.AddAttribute(5, "id", "remote-media");
        builder.AddAttribute(6, "class", "absolute inset-0 size-full object-cover " + (IsWaiting || IsPeerOff ? "invisible" : null));
        builder.AddAttribute(7, "autoplay");
        builder.AddAttribute(8, "playsinline");
        builder.CloseElement();

        if (IsWaiting)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "pointer-events-none absolute inset-0 z-2 grid place-items-center pb-10 beside:hidden");
            builder.AddAttribute(11, "aria-hidden", "true");
            // Base 12 takes 12 to 15 with isBare, so the next literal is 16.
            BuildMoon(builder, 12, Seed, 168, isBare: true);
            builder.CloseElement();
        }

        // The shade gradients and the frozen note only cover a visible remote feed, which means
        // not ringing and peer video on.
        if (!IsWaiting && !IsPeerOff)
        {
            builder.AddMarkupContent(16, "<span class=\"pointer-events-none absolute inset-x-0 top-0 h-40 bg-linear-to-b from-black/45 to-transparent\" aria-hidden=\"true\"></span>\r\n        <span class=\"pointer-events-none absolute inset-x-0 bottom-0 h-[220px] bg-linear-to-t from-black/55 to-transparent\" aria-hidden=\"true\"></span>");

            if (IsWeak)
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "absolute inset-0 grid place-items-center bg-black/40 px-6 text-message text-white phone:pt-[60px] phone:text-subheadline phone:text-white/70");
                builder.AddAttribute(19, "role", "status");
                // The role status marks the frozen note as a live region.
                builder.AddContent(20, Messages.Calls.VideoFrozen);
                builder.CloseElement();
            }
        }

        if (IsPeerOff)
        {
            BuildPeerOff(builder);
        }
    }

    /// <summary>
    /// The ring holds two moons, and CSS shows one of them: size 134 by default and 108 under the
    /// beside variant, matching the container shrinking from size-60 to size-48. Under the ring,
    /// Title is formatted into the PeerCameraOff message, and truncate cuts it to one line.
    /// </summary>
    private void BuildPeerOff(RenderTreeBuilder builder)
    {
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "absolute inset-0 flex flex-col items-center justify-center pb-[120px]");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "relative grid size-60 shrink-0 place-items-center beside:size-48");
        builder.AddMarkupContent(25, "<span class=\"absolute size-[95%] rounded-full bg-white/20 blur-[28px]\" aria-hidden=\"true\"></span>\r\n                <span class=\"absolute inset-0 rounded-full border-[1.9px] border-solid border-white/8\" aria-hidden=\"true\"></span>\r\n                <span class=\"absolute inset-[10.5%] rounded-full border-[1.9px] border-solid border-white/14\" aria-hidden=\"true\"></span>\r\n                ");

        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "relative beside:hidden");
        // Base 28 uses 28 to 31 and base 35 uses 35 to 38, which is why the literals resume at 32
        // and 39.
        BuildMoon(builder, 28, Seed, 134, isBare: true);
        builder.CloseElement();

        builder.AddMarkupContent(32, "\r\n                ");

        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "relative hidden beside:block");
        BuildMoon(builder, 35, Seed, 108, isBare: true);
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(39, "\r\n            ");

        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "mt-5 max-w-full truncate px-6 text-title3 font-semibold text-white/90 phone:text-callout phone:font-normal phone:text-white/70");
        builder.AddContent(42, Messages.Format(Messages.Calls.PeerCameraOff, Title));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(43, "div");
        // The max-width leaves 180px free on the right, where the 120px self tile sits 16px in
        // once ringing is over; a long title is truncated rather than running under it.
        builder.AddAttribute(44, "class", "absolute top-[calc(20px+var(--safe-top))] left-[calc(20px+var(--safe-start))] z-2 flex max-w-[calc(100%-180px)] items-center gap-2.5 text-left");

        builder.OpenComponent<RoundButton>(45);
        builder.AddComponentParameter(46, "Shape", MinimiseShape);
        builder.AddComponentParameter(47, "Label", Messages.Calls.Minimise);
        builder.AddComponentParameter(48, "IsSmallBeside", true);
        // The factory ties the callback to this component as receiver, so this component
        // re-renders after the handler runs.
        builder.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnMinimise));
        builder.CloseComponent();

        builder.AddMarkupContent(50, "\r\n        ");

        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "flex min-w-0 flex-col [text-shadow:0_1px_3px_rgb(0_0_0/50%)]");

        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "truncate text-title2 font-semibold text-white phone:text-body");
        builder.AddContent(55, Title);
        builder.CloseElement();

        builder.AddMarkupContent(56, "\r\n            ");

        builder.OpenElement(57, "span");
        builder.AddAttribute(58, "class", "inline-flex items-center gap-1 text-callout text-white/80 tabular-nums phone:text-subheadline");
        builder.OpenComponent<Icon>(59);
        builder.AddComponentParameter(60, "Shape", LockShape);
        builder.AddComponentParameter(61, "Class", "size-3 shrink-0");
        builder.CloseComponent();
        builder.OpenElement(62, "span");
        builder.AddAttribute(63, "role", "timer");
        builder.AddContent(64, Status);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(65, "\r\n    ");
    }

    private void BuildSelf(RenderTreeBuilder builder)
    {
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", SelfClasses);
        // data-self is a bare attribute. data-off is left out when its value is null and is
        // present but empty while the camera is off, so styles or scripts can test whether it
        // exists.
        builder.AddAttribute(68, "data-self");
        builder.AddAttribute(69, "data-off", IsCameraOn ? null : "");

        builder.OpenElement(70, "video");
        builder.AddAttribute(71, "id", "local-media");
        // Like the remote feed, the local video stays in the DOM with id local-media and is only
        // hidden; muted keeps the preview element silent.
        builder.AddAttribute(72, "class", "block size-full object-cover " + (IsCameraOn ? null : "invisible"));
        builder.AddAttribute(73, "autoplay");
        builder.AddAttribute(74, "playsinline");
        builder.AddAttribute(75, "muted");
        builder.CloseElement();

        if (!IsCameraOn)
        {
            builder.OpenElement(76, "span");
            builder.AddAttribute(77, "class", "absolute inset-0 flex flex-col items-center justify-center gap-1.5 bg-(--a-water-bg-elevated)");
            // With isBare false the moon takes only 78 to 80, so the span at 81 is free; with
            // isBare true the moon's IsBare would also take 81.
            BuildMoon(builder, 78, OwnSeed, 56, isBare: false);
            builder.OpenElement(81, "span");
            builder.AddAttribute(82, "class", "text-body text-label-secondary");
            builder.AddContent(83, Messages.Common.You);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildWeakBadge(RenderTreeBuilder builder)
    {
        builder.OpenElement(84, "span");
        builder.AddAttribute(85, "class", "absolute top-[201px] left-1/2 z-2 inline-flex h-8 phone:top-[calc(50%-34px)] phone:h-10 phone:px-4 phone:text-body -translate-x-1/2 items-center gap-2 rounded-full border border-solid border-white/12 bg-(--a-water-bg-elevated)/85 px-3.5 text-callout font-semibold whitespace-nowrap text-white [-webkit-backdrop-filter:blur(20px)] [backdrop-filter:blur(20px)]");
        builder.AddAttribute(86, "role", "status");
        builder.OpenComponent<Icon>(87);
        builder.AddComponentParameter(88, "Shape", SpinnerShape);
        builder.AddComponentParameter(89, "Class", "size-3.5 shrink-0 motion-safe:animate-spin");
        builder.AddComponentParameter(90, "Stroke", 2.25);
        builder.CloseComponent();
        // The badge is a status live region, and its spinner turns only under the motion-safe
        // variant.
        builder.AddContent(91, Messages.Calls.WeakConnection);
        builder.CloseElement();
    }

    private void BuildControls(RenderTreeBuilder builder)
    {
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "absolute inset-x-0 bottom-[calc(44px+var(--safe-bottom))] z-2 flex items-start justify-center gap-1.5");

        builder.OpenComponent<CallControl>(94);
        // The mic shape and tone both flip on IsMuted, so the muted state shows the crossed-out
        // mic with the Active tone.
        builder.AddComponentParameter(95, "Shape", IsMuted ? MicOffShape : MicOnShape);
        builder.AddComponentParameter(96, "Tone", IsMuted ? CallTone.Active : CallTone.Default);
        builder.AddComponentParameter(97, "IsOn", (bool?)IsMuted);
        builder.AddComponentParameter(98, "Label", Messages.Calls.Microphone);
        builder.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create(this, OnMute));
        builder.CloseComponent();

        builder.AddMarkupContent(100, "\r\n        ");

        builder.OpenElement(101, "span");
        // Display contents gives the wrapper no box, so the flip control lays out as a direct flex
        // child, and the pointer-fine variant hides it.
        builder.AddAttribute(102, "class", "contents pointer-fine:hidden");
        builder.OpenComponent<CallControl>(103);
        builder.AddComponentParameter(104, "Shape", FlipShape);
        builder.AddComponentParameter(105, "Label", Messages.Calls.Camera);
        // Flip is disabled while our camera is off; the camera toggle itself is disabled only when
        // the device reports no camera.
        builder.AddComponentParameter(106, "IsDisabled", !IsCameraOn);
        builder.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create(this, OnFlip));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(108, "\r\n        ");

        builder.OpenComponent<CallControl>(109);
        builder.AddComponentParameter(110, "Shape", IsCameraOn ? CameraOnShape : CameraOffShape);
        builder.AddComponentParameter(111, "Tone", IsCameraOn ? CallTone.Default : CallTone.Active);
        // Camera IsOn is inverted: the control reads as on, with the Active tone, while the camera
        // is off, the same way as the mute control.
        builder.AddComponentParameter(112, "IsOn", (bool?)!IsCameraOn);
        builder.AddComponentParameter(113, "IsDisabled", !HasCamera);
        builder.AddComponentParameter(114, "Label", Messages.Calls.VideoKind);
        builder.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create(this, OnCamera));
        builder.CloseComponent();

        builder.AddMarkupContent(116, "\r\n        ");

        builder.OpenComponent<CallControl>(117);
        builder.AddComponentParameter(118, "Shape", EndShape);
        builder.AddComponentParameter(119, "Tone", CallTone.Danger);
        builder.AddComponentParameter(120, "Label", Messages.Calls.End);
        builder.AddComponentParameter(121, "OnClick", EventCallback.Factory.Create(this, OnEnd));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Writes a Moon at sequence, then Seed at sequence+1, Size at sequence+2 and, when isBare is
    /// set, IsBare at sequence+3, so every caller must keep the next three numbers free. With
    /// isBare false, IsBare is not passed at all, so Moon keeps its own default rather than
    /// receiving false.
    /// </summary>
    private static void BuildMoon(RenderTreeBuilder builder, int sequence, string? seed, int size, bool isBare)
    {
        builder.OpenComponent<Moon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Seed", seed);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        if (isBare)
        {
            builder.AddComponentParameter(sequence + 3, "IsBare", true);
        }
        builder.CloseComponent();
    }
}
