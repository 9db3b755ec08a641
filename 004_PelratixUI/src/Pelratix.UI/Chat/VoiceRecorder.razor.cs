/*
 * Drives a press-and-hold voice recording through the injected Recording service and plays back
 * the result through VoicePlayback, rendering a different layout for each Recording.Stage. Idle
 * and Holding show the mic button, and Holding adds a timer and an overlay. Locked shows a live
 * wave with a stop button, and Review shows listen, the recorded wave, the clock and send. After
 * each render where the mic button is new, a JS module's "watch" is called on it with a
 * DotNetObjectReference, which lets the script call PressAsync, Lock, CancelAsync and
 * ReleaseAsync. Changed events from both services schedule re-renders until DisposeAsync unhooks
 * them and releases playback, the recording and the JS references.
 */
using System.Collections.Immutable;
using Pelratix.Client.Media;
using Pelratix.Core.Conversations;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Chat;

public class VoiceRecorder : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Filled by the element capture in BuildMic on every render; OnAfterRenderAsync compares its
    /// Id with _watched to decide whether gestures must be attached to a new element.
    /// </summary>
    private ElementReference _mic;

    [Inject]
    private TimeProvider Clocks { get; set; } = default!;

    [Inject]
    private IJSRuntime Script { get; set; } = default!;

    [Inject]
    private Recording Recording { get; set; } = default!;

    [Inject]
    private Platform.Media.VoicePlayback Playback { get; set; } = default!;
    /// <summary>
    /// Imported once on first attach and reused for every later "watch" call.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Handle returned by "watch" for the element named by _watched; it is detached before a new
    /// element is watched and on dispose.
    /// </summary>
    private IJSObjectReference? _gestures;
    /// <summary>
    /// Created once and shared by every attachment, so the script keeps calling this same instance;
    /// it is disposed only in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<VoiceRecorder>? _owner;
    private string? _watched;
    private bool _isDisposed;
    /// <summary>
    /// Set while AttachAsync is awaiting, so renders that finish meanwhile don't start a second,
    /// overlapping attach.
    /// </summary>
    private bool _isAttaching;

    /// <summary>
    /// Minimum bar count for the live wave; while fewer real bars exist, the rest are flat bars of
    /// height 2 placed in front of them.
    /// </summary>
    private const int Marks = 64;
    private const int MostBars = 160;

    [Parameter]
    public EventCallback<VoiceRecording> OnRecorded { get; set; }

    [Parameter]
    public EventCallback OnRefused { get; set; }

    /// <summary>
    /// True exactly for the stages where BuildMic runs, so _mic then refers to a rendered button
    /// worth watching.
    /// </summary>
    private bool HasMic
    {
        get
        {
            switch (Recording.Stage)
            {
                case RecordingStage.Idle:
                case RecordingStage.Holding:
                    return true;
                default:
                    return false;
            }
        }
    }
    private string Clock => Times.Clock(Recording.Elapsed);

    /// <summary>
    /// Two bars per started second, capped at MostBars. At 3.4 s the count is (3 + 1) * 2 = 8,
    /// giving 56 flat bars followed by 8 from Wave.Of. At 100 s the count is capped at 160 and
    /// Max(0, 64 - 160) = 0, so no padding is added.
    /// </summary>
    private IReadOnlyList<int> LiveHeights
    {
        get
        {
            var count = Math.Min(MostBars, ((int)Recording.Elapsed.TotalSeconds + 1) * 2);
            var heights = new List<int>();
            heights.AddRange(Enumerable.Repeat(2, Math.Max(0, Marks - count)));
            heights.AddRange(Glass.Wave.Of(LiveShape, count, 20));
            return heights.AsReadOnly();
        }
    }

    /// <summary>
    /// Two bars per second rounded up, and never fewer than one: 2.3 s gives Ceiling(4.6) = 5 bars,
    /// and zero elapsed gives 1.
    /// </summary>
    private IReadOnlyList<int> RecordedHeights =>
        Glass.Wave.Of(
            Recording.RecordedId,
            Math.Max(1, (int)Math.Ceiling(Recording.Elapsed.TotalSeconds * 2)),
            20
        );

    /// <summary>
    /// Playback is keyed by RecordedId, which ListenAsync passes to ToggleAsync, so this holds only
    /// while our own recording is loaded in the player during Review.
    /// </summary>
    private bool IsRecordedCurrent =>
        Recording.Stage is RecordingStage.Review && Playback.Current == Recording.RecordedId;

    private bool IsListening => IsRecordedCurrent && Playback.IsPlaying;

    /// <summary>
    /// Called from the script. A false result from StartAsync is reported to the parent through
    /// OnRefused, and nothing else happens.
    /// </summary>
    [JSInvokable]
    public async Task PressAsync()
    {
        if (!await Recording.StartAsync(CancellationToken.None)) await OnRefused.InvokeAsync();
    }

    [JSInvokable]
    public void Lock() => Recording.Lock();

    [JSInvokable]
    public Task CancelAsync() => Recording.CancelAsync(CancellationToken.None);

    /// <summary>
    /// Releasing the hold takes the same path as the send button.
    /// </summary>
    [JSInvokable]
    public Task ReleaseAsync() => SendAsync();

    /// <summary>
    /// _isDisposed is set first so an AttachAsync still awaiting drops whatever it receives.
    /// Handlers are removed before the awaits so no re-render is queued for a dead component. JS
    /// disconnects and cancelled tasks are swallowed, and _owner is disposed outside the try so it
    /// is released even then.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        _isDisposed = true;
        Recording.Changed -= OnChanged;
        Playback.Changed -= OnPlayback;
        try
        {
            if (IsRecordedCurrent)
                await Playback.StopAsync(CancellationToken.None);
            await Recording.CancelAsync(CancellationToken.None);
            await DetachAsync(_gestures);
            if (_module is not null)
                await _module.DisposeAsync();
        }
        catch (Exception exception)
        when (exception is JSDisconnectedException or TaskCanceledException) { }
        _owner?.Dispose();
    }

    protected override void OnInitialized()
    {
        Recording.Changed += OnChanged;
        Playback.Changed += OnPlayback;
    }

    /// <summary>
    /// Attaches only when the mic is rendered and is a different element from the one last watched.
    /// Renders that finish during the await return early because of _isAttaching. So if the
    /// captured mic changed meanwhile, another render is requested so the next pass attaches to it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isAttaching || HasMic is false || _mic.Id == _watched)
            return;
        _isAttaching = true;
        try { await AttachAsync(_mic); }
        finally { _isAttaching = false; }
        if (_isDisposed is false && HasMic && _mic.Id != _watched)
            StateHasChanged();
    }

    /// <summary>
    /// If "watch" throws, _watched keeps its old value, so the next render tries again.
    /// </summary>
    private async Task AttachAsync(ElementReference mic)
    {
        var module = _module ??= await Script.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Pelratix.UI/Chat/VoiceRecorder.razor.js"
        );
        // _gestures is cleared before the await so DisposeAsync, running meanwhile, cannot detach
        // the same handle a second time.
        var stale = _gestures;
        _gestures = null;
        await DetachAsync(stale);
        // Disposal happened during the import or the detach, so the module is released here and
        // nothing is watched.
        if (_isDisposed)
        {
            await module.DisposeAsync();
            return;
        }
        _owner ??= DotNetObjectReference.Create(this);
        var gestures = await module.InvokeAsync<IJSObjectReference>(
            "watch", mic, _owner
        );
        // Disposal happened while "watch" was pending, so the new handle is released instead of
        // being stored where nothing would clean it up.
        if (_isDisposed)
        {
            await DetachAsync(gestures);
            return;
        }
        _gestures = gestures;
        _watched = mic.Id;
    }

    private static async Task DetachAsync(IJSObjectReference? gestures)
    {
        // Null before the first attach and after a detach.
        if (gestures is null)
            return;
        // Quiet the gestures, then let the reference go.

        await gestures.InvokeVoidAsync("dispose");
        await gestures.DisposeAsync();
    }

    /// <summary>
    /// Service events may fire outside the renderer's context, so the re-render is marshalled
    /// through InvokeAsync and its task is not awaited.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);
    /// <summary>
    /// Playback only affects what Review renders, so changes in the other stages don't trigger a
    /// render.
    /// </summary>
    private void OnPlayback()
    {
        if (Recording.Stage is RecordingStage.Review)
            _ = InvokeAsync(StateHasChanged);
    }

    private Task StopAsync() => Recording.StopAsync(CancellationToken.None);

    /// <summary>
    /// Builds a VoiceNote from the recorded data, stamped with the current UTC time, and toggles it
    /// under RecordedId. Does nothing while there is no recorded data.
    /// </summary>
    private Task ListenAsync()
    {
        var recorded = Recording.Recorded;
        if (recorded is null)
            return Task.CompletedTask;
        VoiceNote voice = new(
            recorded.Duration, recorded.MediaType, recorded.Content
        ) { WrittenAt = Clocks.GetUtcNow() };
        return Playback.ToggleAsync(Recording.RecordedId, voice, CancellationToken.None);
    }

    /// <summary>
    /// Playback of this recording is stopped before finishing, and OnRecorded is raised only when
    /// FinishAsync returns a recording.
    /// </summary>
    private async Task SendAsync()
    {
        if (IsRecordedCurrent)
            await Playback.StopAsync(CancellationToken.None);
        var recording = await Recording.FinishAsync(CancellationToken.None);
        if (recording is not null) await OnRecorded.InvokeAsync(recording);
    }

    /// <summary>
    /// The wrapper shrinks to fit while idle and grows to fill the row in every other stage. Any
    /// stage other than Locked or Review falls through to the mic layout.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relative flex min-w-0 items-center gap-1.5 "
            + (Recording.Stage is RecordingStage.Idle ? "shrink-0" : "flex-1"));
        switch (Recording.Stage)
        {
            case RecordingStage.Locked:
                BuildLocked(builder);
                break;
            case RecordingStage.Review:
                BuildReview(builder);
                break;
            default:
                BuildMic(builder);
                break;
        }
        builder.CloseElement();
    }

    private void BuildLocked(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "flex min-w-0 flex-1 items-center gap-2 pl-1.5 text-danger");
        builder.AddAttribute(4, "role", "timer");
        builder.AddAttribute(5, "aria-label", Messages.Dialogue.RecordingNow);
        builder.OpenComponent<Wave>(6);
        builder.AddComponentParameter(7, "Heights", LiveHeights);
        builder.AddComponentParameter(8, "Class", "h-5 flex-1 justify-end gap-[2.5px]");
        builder.CloseComponent();
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "shrink-0 text-[12px] tabular-nums phone:text-footnote");
        builder.AddContent(12, Clock);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "group/stop focus-ring grid size-[30px] shrink-0 cursor-pointer place-items-center rounded-full border-0 bg-transparent p-0 text-danger transition hover:bg-tint/12 active:scale-97");
        builder.AddAttribute(17, "aria-label", Messages.Dialogue.StopRecording);
        builder.AddAttribute(18, "title", Messages.Dialogue.StopRecording);
        // Stops the recording through the service; the service's Changed event then brings the
        // next render.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopAsync));
        builder.AddMarkupContent(20, "<span class=\"size-[13px] rounded-[2.5px] bg-current opacity-35 transition-opacity group-hover/stop:opacity-100\"></span>");
        builder.CloseElement();
    }

    private void BuildReview(RenderTreeBuilder builder)
    {
        // The label and icon switch between pause and listen with IsListening, and the state
        // change comes in through OnPlayback.
        var listenLabel = IsListening ? Messages.Dialogue.Pause : Messages.Dialogue.Listen;
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "focus-ring -ml-1 grid size-[30px] shrink-0 cursor-pointer place-items-center rounded-full border-0 bg-black p-0 text-white transition active:scale-97 phone:ml-0 phone:size-9 phone:bg-tint/8 phone:text-label");
        builder.AddAttribute(24, "aria-label", listenLabel);
        builder.AddAttribute(25, "title", listenLabel);
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ListenAsync));
        builder.OpenComponent<Icon>(27);
        builder.AddComponentParameter(28, "Shape", IsListening
            ? "<rect x=\"14\" y=\"3\" width=\"5\" height=\"18\" rx=\"1\" /> <rect x=\"5\" y=\"3\" width=\"5\" height=\"18\" rx=\"1\" />"
            : "<path d=\"M5 5a2 2 0 0 1 3.008-1.728l11.997 6.998a2 2 0 0 1 .003 3.458l-12 7A2 2 0 0 1 5 19z\" />");
        builder.AddComponentParameter(29, "Class", IsListening ? "size-3.5 fill-current" : "ml-0.5 size-3.5 fill-current");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<Wave>(31);
        builder.AddComponentParameter(32, "Heights", RecordedHeights);
        // Shows zero progress while the player holds some other item, so the wave doesn't track an
        // unrelated note.
        builder.AddComponentParameter(33, "Progress", (double?)(IsRecordedCurrent ? Playback.Progress : 0d));
        builder.AddComponentParameter(34, "Class", "h-5 flex-1 gap-[2.5px] text-label");
        builder.CloseComponent();

        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "grid h-[30px] shrink-0 place-items-center rounded-full bg-black px-2.5 text-[12px] text-white tabular-nums phone:h-9 phone:bg-tint/8 phone:px-3 phone:text-callout phone:text-label");
        builder.AddContent(38, Clock);
        builder.CloseElement();

        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "class", "focus-ring grid h-[30px] w-[43px] shrink-0 cursor-pointer place-items-center rounded-full border-0 bg-accent p-0 text-on-accent transition hover:bg-accent-hover active:scale-97 phone:h-9 phone:w-[52px]");
        builder.AddAttribute(43, "aria-label", Messages.Dialogue.Send);
        builder.AddAttribute(44, "title", Messages.Dialogue.Send);
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
        builder.OpenComponent<Icon>(46);
        builder.AddComponentParameter(47, "Shape", "<path d=\"m5 12 7-7 7 7\" /> <path d=\"M12 19V5\" />");
        builder.AddComponentParameter(48, "Class", "size-4");
        builder.AddComponentParameter(49, "Stroke", 2.5);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildMic(RenderTreeBuilder builder)
    {
        var isHolding = Recording.Stage is RecordingStage.Holding;
        // Holding adds the timer row and an overlay positioned above the button, which is hidden
        // from assistive technology.
        if (isHolding)
        {
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "flex min-w-0 flex-1 items-center gap-2 pl-1.5");
            builder.AddAttribute(52, "role", "timer");
            builder.AddAttribute(53, "aria-label", Messages.Dialogue.RecordingNow);
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "shrink-0 text-[12px] text-danger tabular-nums phone:text-footnote");
            builder.AddContent(56, Clock);
            builder.CloseElement();
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "flex min-w-0 flex-1 items-center justify-center gap-1 truncate text-subheadline text-label-secondary");
            builder.OpenComponent<Icon>(60);
            builder.AddComponentParameter(61, "Shape", "<path d=\"m11 17-5-5 5-5\" /> <path d=\"m18 17-5-5 5-5\" />");
            builder.AddComponentParameter(62, "Class", "size-3.5 shrink-0");
            builder.CloseComponent();
            builder.AddContent(63, Messages.Dialogue.Recording);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "class", "glass-round absolute right-0 bottom-[calc(100%+16px)] flex h-20 w-[30px] flex-col items-center justify-around rounded-full text-label-secondary");
            builder.AddAttribute(67, "aria-hidden", "true");
            builder.OpenComponent<Icon>(68);
            builder.AddComponentParameter(69, "Shape", "<rect width=\"18\" height=\"11\" x=\"3\" y=\"11\" rx=\"2\" ry=\"2\" /> <path d=\"M7 11V7a5 5 0 0 1 10 0v4\" />");
            builder.AddComponentParameter(70, "Class", "size-4");
            builder.CloseComponent();
            builder.OpenComponent<Icon>(72);
            builder.AddComponentParameter(73, "Shape", "<path d=\"m18 15-6-6-6 6\" />");
            builder.AddComponentParameter(74, "Class", "size-4");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "type", "button");
        // touch-none and select-none keep the browser from treating a held press as scrolling or
        // text selection. While holding, the button grows and the negative margin offsets its
        // added height.
        builder.AddAttribute(77, "class", "focus-ring grid shrink-0 cursor-pointer touch-none place-items-center rounded-full border-0 p-0 transition select-none [-webkit-touch-callout:none] "
            + (isHolding ? "-my-[9px] size-12 bg-accent text-on-accent" : "size-9 bg-transparent text-label-secondary beside:size-[30px]"));
        builder.AddAttribute(78, "aria-label", Messages.Chats.Voice);
        builder.AddAttribute(79, "title", Messages.Chats.Voice);
        // The reference is recaptured on every render. A changed Id is what makes
        // OnAfterRenderAsync reattach the gestures.
        builder.AddElementReferenceCapture(80, reference => _mic = reference);
        builder.OpenComponent<Icon>(81);
        builder.AddComponentParameter(82, "Shape", "<path d=\"M2 10v3\" /> <path d=\"M6 6v11\" /> <path d=\"M10 3v18\" /> <path d=\"M14 8v7\" /> <path d=\"M18 5v13\" /> <path d=\"M22 10v3\" />");
        builder.AddComponentParameter(83, "Class", "size-[17px]");
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Fixed key passed to Wave.Of for the live wave.
    /// </summary>
    private static readonly Guid LiveShape =
        new("6f1c2b3a-9d4e-4a7b-8c5d-2e3f4a5b6c7d");
}
