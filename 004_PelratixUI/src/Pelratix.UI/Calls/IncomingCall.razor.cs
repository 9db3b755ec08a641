/*
 * Shows an incoming call as a banner dialog opened as a manual popover, with a tappable identity
 * area that raises OnExpand and round buttons to decline or accept. After the first render it
 * imports a JavaScript module and asks it to show the captured banner element, keeping the handle
 * it returns. Disposal can arrive while either of those awaits is pending, so a flag set by
 * DisposeAsync is checked after each await and both handles are released then. Every answer button
 * goes through OnceAsync, whose _isAnswering flag lets one answer through and marks the buttons
 * aria-busy while it holds.
 */
using Pelratix.Client;
using Pelratix.Core.Calls;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Calls;

public class IncomingCall : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Shared classes for every round answer button; AddAnswer appends the button's colour after a
    /// space.
    /// </summary>
    private const string Round = "focus-ring grid size-[34px] shrink-0 phone:size-[43px] cursor-pointer place-items-center rounded-full border-0 p-0 text-white transition active:scale-92 aria-busy:opacity-60 disabled:cursor-default disabled:opacity-35";

    /// <summary>
    /// Ends with a space so the width class appended in BuildRenderTree stays a separate class.
    /// </summary>
    private const string Banner = "glass-popup fixed inset-x-3 top-[calc(8px+var(--safe-top,0px))] m-0 mx-auto w-auto max-w-[560px] items-center gap-2.5 rounded-[22px] border-0 py-3 pr-3 pl-3 phone:inset-x-2 phone:gap-3 phone:rounded-[27.5px] phone:py-[15px] phone:pr-4 phone:pl-4 font-sans text-label open:flex popover-open:flex backdrop:bg-transparent motion-safe:starting:-translate-y-4 motion-safe:starting:opacity-0 transition duration-[240ms] beside:right-3.5 beside:left-auto beside:top-3.5 beside:mx-0 ";

    /// <summary>
    /// SVG markup handed to the Icon component as its Shape, like the other shape constants.
    /// </summary>
    private const string HangUpShape = "<path d=\"M10.1 13.9a14 14 0 0 0 3.732 2.668 1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2 18 18 0 0 1-12.728-5.272\" /> <path d=\"M22 2 2 22\" /> <path d=\"M4.76 13.582A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 .244.473\" />";

    private const string PhoneShape = "<path d=\"M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 6.392 6.384\" />";

    private const string CameraShape = "<path d=\"m16 13 5.223 3.482a.5.5 0 0 0 .777-.416V7.87a.5.5 0 0 0-.752-.432L16 10.5\" /> <rect x=\"2\" y=\"6\" width=\"14\" height=\"12\" rx=\"2\" />";

    /// <summary>
    /// Filled in during rendering by the element reference capture, so it only points at the dialog
    /// once the first render has finished.
    /// </summary>
    private ElementReference _banner;
    /// <summary>
    /// The imported module; it stays null until the import completes and is cleared again by
    /// ReleaseAsync.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Handle returned by the module's show call; ReleaseAsync calls its dispose before disposing
    /// the reference.
    /// </summary>
    private IJSObjectReference? _shown;
    /// <summary>
    /// Set by DisposeAsync and read after each await in OnAfterRenderAsync to catch a disposal that
    /// happened while that call was pending.
    /// </summary>
    private bool _isDisposed;
    /// <summary>
    /// Set by the first answer and cleared only if that answer's callback throws.
    /// </summary>
    private bool _isAnswering;

    [Parameter, EditorRequired]
    public required string Title { get; set; }

    /// <summary>The symbols the initiator's identicon is drawn from.</summary>
    [Parameter] public string? Seed { get; set; }

    /// <summary>A group's own identicon, drawn from several seeds instead of one.</summary>
    [Parameter] public IReadOnlyList<string>? Seeds { get; set; }

    /// <summary>What the banner says under the title in place of the ringing message.</summary>
    [Parameter] public string? Lead { get; set; }

    /// <summary>
    /// Picks both the ringing message and the buttons: a video call gets separate voice and video
    /// accept buttons, a voice call gets one.
    /// </summary>
    [Parameter] public bool IsVideo { get; set; }

    /// <summary>
    /// Whether the call can be answered yet; the answer buttons stay disabled until it can.
    /// </summary>
    [Parameter] public bool CanAccept { get; set; } = true;

    [Parameter] public EventCallback OnDecline { get; set; }
    /// <summary>
    /// Raised by the video button of a video call and by the single accept button of a voice call.
    /// </summary>
    [Parameter] public EventCallback OnAccept { get; set; }
    /// <summary>
    /// Only rendered for video calls.
    /// </summary>
    [Parameter] public EventCallback OnAcceptVoice { get; set; }

    /// <summary>Opens the call over what it is shown on - the banner stands in for it until then.</summary>
    [Parameter] public EventCallback OnExpand { get; set; }

    [Inject] private IJSRuntime Script { get; set; } = null!;

    /// <summary>
    /// Blazor leaves out an attribute whose value is null, so aria-busy is either "true" or absent.
    /// </summary>
    private string? Busy => _isAnswering ? "true" : null;
    /// <summary>
    /// A non-null Lead wins even when empty; otherwise every trailing '…' is trimmed from the
    /// message, so a message ending in "…" shows without it.
    /// </summary>
    private string Status => Lead ?? (IsVideo ? Messages.Calls.IncomingVideo : Messages.Calls.Incoming).TrimEnd('…');

    /// <summary>
    /// The flag is set before releasing so that an OnAfterRenderAsync still waiting on JavaScript
    /// releases whatever it gets once it resumes.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        _isDisposed = true;
        await ReleaseAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "dialog");
        // A group banner, one with Seeds, gets the wider 392px width instead of 360px.
        builder.AddAttribute(1, "class", Banner + (Seeds is null ? "beside:w-[360px]" : "beside:w-[392px]"));
        // A manual popover is not closed by light dismiss or Escape; it is opened by the module's
        // show call.
        builder.AddAttribute(2, "popover", "manual");
        builder.AddAttribute(3, "role", "alertdialog");
        builder.AddAttribute(4, "aria-label", Title);
        builder.AddElementReferenceCapture(5, reference => _banner = reference);

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "focus-ring flex min-w-0 flex-1 cursor-pointer items-center gap-2.5 rounded-[14px] border-0 bg-transparent p-0 text-left font-sans text-label");
        builder.AddAttribute(9, "aria-label", Messages.Calls.Expand);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnExpand));

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "flex phone:[zoom:1.25]");
        // Seeds takes precedence: when both are set, Seed is ignored.
        if (Seeds is { } seeds)
        {
            builder.OpenComponent<MoonGroup>(13);
            builder.AddComponentParameter(14, "Seeds", seeds);
            builder.AddComponentParameter(15, "Size", 36);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Moon>(16);
            builder.AddComponentParameter(17, "Seed", Seed);
            builder.AddComponentParameter(18, "Size", 36);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "flex min-w-0 flex-col");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "truncate text-body font-semibold");
        builder.AddContent(23, Title);
        builder.CloseElement();
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "truncate text-body text-label-secondary first-letter:uppercase");
        builder.AddContent(26, Status);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Decline is never disabled, so a call can be refused before CanAccept allows answering;
        // it still shares the one-answer lock, so after a decline no accept gets through.
        AddAnswer(builder, 27, "bg-danger hover:bg-danger-hover", Messages.Calls.Decline, OnDecline, HangUpShape, canBeDisabled: false);
        // Each AddAnswer call gets its own sequence number because each opens a region whose inner
        // numbers restart at zero.
        if (IsVideo)
        {
            AddAnswer(builder, 28, "bg-success", Messages.Calls.AcceptVoice, OnAcceptVoice, PhoneShape, canBeDisabled: true);
            AddAnswer(builder, 29, "bg-success", Messages.Calls.AcceptVideo, OnAccept, CameraShape, canBeDisabled: true);
        }
        else
        {
            AddAnswer(builder, 30, "bg-success", Messages.Calls.Accept, OnAccept, PhoneShape, canBeDisabled: true);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Only the first render loads the module and shows the banner; later renders change nothing on
    /// the JavaScript side.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        _module = await Script.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Pelratix.UI/modules/popover.js");

        // Disposed while the import was pending: DisposeAsync found no module to release, so it is
        // released here.
        if (_isDisposed)
        {
            await ReleaseAsync();
            return;
        }
        try
        {
            _shown = await _module.InvokeAsync<IJSObjectReference>("show", _banner);
        }
        catch (JSException)
        {
            // The banner could not be shown; there is nothing to show it on.
        }
        // Disposed while show was pending; the handle returned after that point would otherwise
        // never be disposed.
        if (_isDisposed)
            await ReleaseAsync();
    }

    /// <summary>
    /// Wraps the button in a region so its fixed inner sequence numbers stay distinct between calls
    /// that use different outer sequences.
    /// </summary>
    private void AddAnswer(RenderTreeBuilder builder, int sequence, string colour, string label, EventCallback answer, string shape, bool canBeDisabled)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", Round + " " + colour);
        builder.AddAttribute(3, "aria-label", label);
        builder.AddAttribute(4, "title", label);
        builder.AddAttribute(5, "aria-busy", Busy);
        // Blazor omits a false boolean attribute, so the button is only disabled while CanAccept
        // is false.
        if (canBeDisabled)
            builder.AddAttribute(6, "disabled", !CanAccept);
        // The click passes through OnceAsync rather than invoking the callback directly.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnceAsync(answer)));
        builder.OpenComponent<Icon>(8);
        builder.AddComponentParameter(9, "Shape", shape);
        builder.AddComponentParameter(10, "Class", "size-4 phone:size-5");
        builder.AddComponentParameter(11, "Stroke", 2.5);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lets only the first answer through - what stops a second tap answering into a call that
    /// was already joined. The lock is not released when the parent removes the banner: that is
    /// what stops a double tap on the way out from reaching whatever shows underneath, where the
    /// same button now means something else.
    /// </summary>
    private async Task OnceAsync(EventCallback answer)
    {
        if (_isAnswering)
            return;

        _isAnswering = true;
        // On failure the lock is released so the user can try again, and the exception still
        // reaches the caller.
        try { await answer.InvokeAsync(); }
        catch { _isAnswering = false; throw; }
    }

    /// <summary>
    /// Copies and nulls both fields before awaiting, so a second call, from DisposeAsync and
    /// OnAfterRenderAsync both running, finds nothing left and disposes nothing twice. The shown
    /// handle goes before the module it came from. A lost circuit or cancelled call is ignored;
    /// other exceptions propagate.
    /// </summary>
    private async Task ReleaseAsync()
    {
        var shown = _shown;
        var module = _module;
        _shown = _module = null;
        try
        {
            if (shown is not null)
            {
                await shown.InvokeVoidAsync("dispose");
                await shown.DisposeAsync();
            }
            if (module is not null)
                await module.DisposeAsync();
        }
        catch (Exception exception) when (exception is JSDisconnectedException or TaskCanceledException)
        {
        }
    }
}
