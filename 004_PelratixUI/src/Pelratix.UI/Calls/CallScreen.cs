using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.UI.Contacts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Pelratix.UI.Calls;

/// <summary>
/// Every screen of a call, as one overlay: the call that has ended, the one
/// ringing, and a video or voice call in progress, with the person with whom
/// you are speaking, how the call is going, and the controls.
/// </summary>
public class CallScreen : ComponentBase, IDisposable
{
    private Contact? _contact;
    private ITimer? _ticker;
    private SafetyNumber? _number;
    private VerifyStage? _verified;
    /// <summary>
    /// The key of the last drawing the streams were attached to.
    /// </summary>
    private string? _attached;
    /// <summary>
    /// Started once per contact. A new contact resets it so the number is worked out again.
    /// </summary>
    private Task<SafetyNumber>? _numbering;
    /// <summary>
    /// The id of the call whose devices were listed.
    /// </summary>
    private string? _listedFor;
    private CallDevices _devices = CallDevices.None;

    /// <summary>The call that is shown.</summary>
    [Parameter, EditorRequired] public required Call Call { get; set; }
    /// <summary>
    /// Closes the screen. Whatever opened the call decides what closing it means.
    /// </summary>
    [Parameter] public EventCallback OnDismiss { get; set; }
    /// <summary>
    /// Keep the call, go back to where you were. [GPI-164]
    /// </summary>
    [Parameter] public EventCallback OnMinimise { get; set; }

    [Inject] private Session Session { get; set; } = null!;
    [Inject] private CallMedia Media { get; set; } = null!;
    [Inject] private VoiceCheck Check { get; set; } = null!;
    [Inject] private ICallDevices Devices { get; set; } = null!;
    /// <summary>
    /// Confirmation that a choice has been acted on, not a log: each is
    /// meant to be felt under a thumb, and each names its own meaning.
    /// [GPI-171]
    /// </summary>
    [Inject] private IHaptics Haptics { get; set; } = null!;

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IJSRuntime Script { get; set; } = null!;

    /// <summary>What the call dialog is taken for: the name, else the short address.</summary>
    private string Title => _contact?.Title ?? Call.Peer.Short;

    /// <summary>
    /// What the call is doing, as one sentence: <c>Ringing…</c>, or
    /// <c>Connecting…</c> once answered, but before it is up.
    /// </summary>
    private string Status
        => Call.State == CallState.Ringing && Media.IsAccepting
            ? Messages.Calls.Connecting
            : CallText.Progress(Call, Session.Clock.GetUtcNow());

    /// <summary>There is no one on the line yet, and there is no duration to show.</summary>
    private bool IsWaiting => Call.ConnectedAt is null;

    /// <summary>
    /// A video call that is not over; while it rings, only once it is being accepted.
    /// </summary>
    private bool IsVideo
        => Call is { HasVideo: true, IsOver: false }
            && (Call.State != CallState.Ringing || Media.IsAccepting);

    /// <summary>The safety number to read aloud, once the call is live and the check is of this peer.</summary>
    private VoiceCall.ReadAloud? ReadAloud
    {
        get
        {
            // A check of another peer shows nothing on this call.
            SafetyNumber? number = Check.Peer == Call.Peer ? _number : null;

            return number is not null && Call.State == CallState.Active
                ? new VoiceCall.ReadAloud(number,
                    EventCallback.Factory.Create(this, MatchAsync),
                    EventCallback.Factory.Create(this, Mismatch))
                : null;
        }
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Media.Changed -= OnChanged;
        Media.LevelChanged -= OnChanged;
        Check.Changed -= OnChanged;
        _ticker?.Dispose();
    }

    protected override void OnInitialized()
    {
        Media.Changed += OnChanged;
        Media.LevelChanged += OnChanged;
        Check.Changed += OnChanged;
        // Every second, so the running time moves. OnChanged brings the redraw onto the renderer.
        _ticker = Session.Clock.CreateTimer(_ =>
        {
            OnChanged();
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    protected override async Task OnParametersSetAsync()
    {
        // The contact is fetched once per peer. A peer with no contact is looked up again on each
        // parameter set.
        if (_contact?.Address == Call.Peer || Session.Archive is not { } archive) return;

        _contact = await archive.ContactAsync(Call.Peer, CancellationToken.None);
        // The number belonged to the previous contact's keys.
        _number = null;
        _numbering = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await Script.InvokeVoidAsync("pelratix.dismissKeyboard");

        // A change of state that draws a different dialogue means a different
        // <video>, newly in the tree, so the streams go back onto it once.
        string drawn = $"{Call.Id}:{Call.State}:{IsVideo}:{IsWaiting}:{Media.IsCameraOn}:{Media.IsAccepting}:{Media.IsOpen}";

        if (drawn != _attached)
        {
            _attached = drawn;
            // Only on a new key, since this runs after every redraw, the ticker's included.
            await Media.AttachAsync();
        }

        // The number is worked out once, when a check of this peer has begun.
        await NumberWhenReadAsync();

        // The devices are listed once per live voice call.
        await ListDevicesOnceAsync();
    }

    /// <summary>The devices once per call, and only for a live voice call.</summary>
    private async Task ListDevicesOnceAsync()
    {
        string call = Call.Id.ToString();

        if (_listedFor == call || Call.State != CallState.Active || !Media.IsOpen || Call.HasVideo) return;
        // Marked before the await, so a redraw during the listing does not list again.
        _listedFor = call;
        await ListDevicesAsync();
        StateHasChanged();
    }

    /// <summary>
    /// What there is to hear with, and what there is to speak into, as far as
    /// the browser will say.
    /// </summary>
    private async Task ListDevicesAsync() => _devices = await Devices.ListAsync(CancellationToken.None);

    /// <summary>A new choice takes effect on the line at once, so the list is brought up to date too.</summary>
    private async Task UseMicrophoneAsync(string id)
    {
        await Devices.UseMicrophoneAsync(id, CancellationToken.None);

        // The local copy changes only after the switch has succeeded. If it throws, the list is
        // left as it was.
        _devices = _devices with { Microphone = id };
    }

    private async Task UseSpeakerAsync(string id)
    {
        await Devices.UseSpeakerAsync(id, CancellationToken.None);

        _devices = _devices with { Speaker = id };
    }

    /// <summary>The way in, while you are on the line still.</summary>
    private EventCallback Verify => Call.State != CallState.Active
        ? default
        : EventCallback.Factory.Create(this, () => Check.Begin(Call.Peer));

    private async Task NumberWhenReadAsync()
    {
        // Runs once until the contact changes and resets _numbering.
        if (_numbering is not null || Check.Peer != Call.Peer
         || _contact is not { } contact || Session.Keys is not { } keys) return;

        // Worked out on the thread pool rather than on the renderer.
        _numbering = Task.Run(() => SafetyNumber.Between(keys, contact.Keys));

        _number = await _numbering;
        StateHasChanged();
    }

    /// <summary>
    /// Redraws, from whichever thread raised the change.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Declines the call and opens the conversation instead. The decline is
    /// started before the screen is dismissed.
    /// </summary>
    private async Task DeclineAndWriteAsync()
    {
        // The peer is read before the dismiss, which may replace or remove this screen.
        Address peer = Call.Peer;

        // Started before the dismiss and awaited last, so closing and navigating do not wait on
        // it.
        Task declining = Media.DeclineAsync();

        await OnDismiss.InvokeAsync();

        Navigation.NavigateTo($"/chat/{peer.Symbols}");

        await declining;
    }

    /// <summary>
    /// Dismisses the screen and dials the same peer again.
    /// </summary>
    private async Task CallAgainAsync()
    {
        Address peer = Call.Peer;

        // The kind of call is the kind that was made, and "again" without it would be
        // a different question from the one that was asked.
        bool hasVideo = Call.HasVideo;

        // The screen is dismissed before dialing, so the ended call goes before the new one
        // appears.
        await OnDismiss.InvokeAsync();
        await Media.DialAsync(peer, hasVideo);
    }

    /// <summary>
    /// The same call, over the same provider's relay instead of straight to the peer:
    /// what has failed to come up on one route may, on the other.
    /// </summary>
    private async Task RetryThroughRelayAsync()
    {
        Address peer = Call.Peer;
        bool hasVideo = Call.HasVideo;

        await OnDismiss.InvokeAsync();
        await Media.RetryThroughRelayAsync(peer, hasVideo);
    }

    private async Task WriteAsync()
    {
        Address peer = Call.Peer;

        await OnDismiss.InvokeAsync();

        Navigation.NavigateTo($"/chat/{peer.Symbols}");
    }

    private async Task LeaveVoiceAsync()
    {
        Address peer = Call.Peer;

        await OnDismiss.InvokeAsync();
        Navigation.NavigateTo($"/chat/{peer.Symbols}?voice=1");
    }

    /// <summary>
    /// The numbers matched: the contact is marked verified, and the screen
    /// shows it before the confirmation is felt. [GPI-50]
    /// </summary>
    private async Task MatchAsync()
    {
        this.Check.End();

        await (this.Session.Correspondence?.VerifyAsync(
                this.Call.Peer, CancellationToken.None) ?? Task.CompletedTask);

        // Read again so IsVerified shows the new verification. With no archive, the old contact
        // stays.
        this._contact = this.Session.Archive is { } archive
                ? await archive.ContactAsync(this.Call.Peer, CancellationToken.None)
                : this._contact;

        this._verified = Contacts.VerifyStage.Verified;
        this.StateHasChanged();

        // The haptic is played after the dialog's full time, and only if the stage is still
        // Verified. A dialog closed sooner through StageChanged plays nothing.
        await Task.Delay(Contacts.VerifyDialog.Full);

        if (this._verified is Contacts.VerifyStage.Verified)
        {
            this.Haptics.Play(Haptic.Success);
        }
    }

    /// <summary>
    /// The numbers differed: the check ends and the verification page opens
    /// with the mismatch.
    /// </summary>
    private void Mismatch()
    {
        Check.End();
        Navigation.NavigateTo($"/verify/{Call.Peer.Symbols}?result=mismatch");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "call-screen " + (IsVideo ? "is-video" : null));
        builder.AddAttribute(2, "data-theme", "dark");
        builder.AddAttribute(3, "role", "dialog");
        // A null value leaves the attribute out, so an ended call's screen is not modal.
        builder.AddAttribute(4, "aria-modal", Call.IsOver ? null : "true");
        builder.AddAttribute(5, "aria-label", Title);
        builder.AddAttribute(6, "b-vuvpbyym1j");

        if (Call.IsOver)
        {
            builder.OpenComponent<CallEnded>(7);
            builder.AddComponentParameter(8, "Title", Title);
            builder.AddComponentParameter(9, "Seed", Call.Peer.Symbols);
            builder.AddComponentParameter(10, "Outcome", CallText.Outcome(Call));
            builder.AddComponentParameter(11, "IsFailed", Call.Ending == CallEnding.Failed);
            builder.AddComponentParameter(12, "CanRetryThroughRelay", CallText.CanRetryThroughRelay(Call, Media.IsRelayed));
            builder.AddComponentParameter(13, "OnCallAgain", EventCallback.Factory.Create(this, CallAgainAsync));
            builder.AddComponentParameter(14, "OnRetryThroughRelay", EventCallback.Factory.Create(this, RetryThroughRelayAsync));
            builder.AddComponentParameter(15, "OnWrite", EventCallback.Factory.Create(this, WriteAsync));
            // Empty, and with no delegate, when the call ended by hang-up.
            builder.AddComponentParameter(16, "OnVoice", Call.Ending != CallEnding.Hangup
                ? EventCallback.Factory.Create(this, LeaveVoiceAsync)
                : default);
            builder.AddComponentParameter(17, "OnClose", OnDismiss);
            builder.CloseComponent();
        }
        else if (Call.State == CallState.Ringing && !Media.IsAccepting)
        {
            builder.OpenComponent<RingingCall>(18);
            builder.AddComponentParameter(19, "Title", Title);
            builder.AddComponentParameter(20, "Seed", Call.Peer.Symbols);
            builder.AddComponentParameter(21, "IsVerified", _contact?.VerifiedAt.HasValue);
            builder.AddComponentParameter(22, "Status", Status);
            builder.AddComponentParameter(23, "OnDecline", EventCallback.Factory.Create(this, Media.DeclineAsync));
            builder.AddComponentParameter(24, "OnWrite", EventCallback.Factory.Create(this, DeclineAndWriteAsync));
            builder.AddComponentParameter(25, "OnAccept", EventCallback.Factory.Create(this, Media.AcceptAsync));
            builder.CloseComponent();
        }
        else if (Call.HasVideo)
        {
            builder.OpenComponent<VideoCall>(26);
            builder.AddComponentParameter(27, "Title", Title);
            builder.AddComponentParameter(28, "Seed", Call.Peer.Symbols);
            builder.AddComponentParameter(29, "Status", Status);
            builder.AddComponentParameter(30, "OwnSeed", Session.Address?.Symbols);
            builder.AddComponentParameter(31, "IsWaiting", IsWaiting);
            builder.AddComponentParameter(32, "IsMuted", Media.IsMuted);
            builder.AddComponentParameter(33, "IsCameraOn", Media.IsCameraOn);
            // The camera control is also offered when the device can add video.
            builder.AddComponentParameter(34, "HasCamera", Media.HasCamera || Call.AddsVideo);
            builder.AddComponentParameter(35, "IsWeak", Media.IsWeak);
            builder.AddComponentParameter(36, "IsPeerVideoOn", Media.IsPeerVideoOn);
            builder.AddComponentParameter(37, "OnMinimise", OnMinimise);
            builder.AddComponentParameter(38, "OnMute", EventCallback.Factory.Create(this, Media.ToggleMuteAsync));
            builder.AddComponentParameter(39, "OnFlip", EventCallback.Factory.Create(this, Media.FlipAsync));
            builder.AddComponentParameter(40, "OnCamera", EventCallback.Factory.Create(this, Media.ToggleCameraAsync));
            builder.AddComponentParameter(41, "OnEnd", EventCallback.Factory.Create(this, Media.HangUpAsync));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<VoiceCall>(42);
            builder.AddComponentParameter(43, "Title", Title);
            builder.AddComponentParameter(44, "Seed", Call.Peer.Symbols);
            builder.AddComponentParameter(45, "IsVerified", _contact?.VerifiedAt.HasValue);
            builder.AddComponentParameter(46, "Transport", CallText.Transport(Call, Media.IsRelayed));
            builder.AddComponentParameter(47, "Status", Status);
            builder.AddComponentParameter(48, "IsWaiting", IsWaiting);
            builder.AddComponentParameter(49, "Level", Media.Level);
            builder.AddComponentParameter(50, "IsMuted", Media.IsMuted);
            builder.AddComponentParameter(51, "Check", ReadAloud);
            builder.AddComponentParameter(52, "Devices", _devices);
            builder.AddComponentParameter(53, "OnVerify", Verify);
            builder.AddComponentParameter(54, "OnDevices", EventCallback.Factory.Create(this, ListDevicesAsync));
            builder.AddComponentParameter(55, "OnMicrophone", EventCallback.Factory.Create<string>(this, UseMicrophoneAsync));
            builder.AddComponentParameter(56, "OnSpeaker", EventCallback.Factory.Create<string>(this, UseSpeakerAsync));
            builder.AddComponentParameter(57, "OnMinimise", OnMinimise);
            builder.AddComponentParameter(58, "OnMute", EventCallback.Factory.Create(this, Media.ToggleMuteAsync));
            builder.AddComponentParameter(59, "OnEnd", EventCallback.Factory.Create(this, Media.HangUpAsync));
            // Empty unless the call can take video.
            builder.AddComponentParameter(60, "OnVideo", Call.CanAddVideo
                ? EventCallback.Factory.Create(this, Media.AddVideoAsync)
                : default);
            builder.CloseComponent();
        }

        builder.CloseElement();

        // Drawn outside the dialog div and in every state, so a verification outlives the screen
        // it began on.
        builder.OpenComponent<VerifyDialog>(62);
        builder.AddComponentParameter(63, "Symbols", Call.Peer.Symbols);
        builder.AddComponentParameter(64, "Stage", _verified);
        builder.AddComponentParameter(65, "StageChanged",
            EventCallback.Factory.Create<VerifyStage?>(this, stage => _verified = stage));
        builder.CloseComponent();
    }
}
