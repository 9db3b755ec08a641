using System.Globalization;
using System.Linq;
using Pelratix.Client.Filtering;
using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.Core.Telephony;
using Pelratix.UI.Chats;
using Pelratix.UI.Chat;
using Pelratix.UI.Contacts;
using Pelratix.UI.Glass;
using Pelratix.UI.Layout;
using Pelratix.UI.Platform.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using IOPath = System.IO.Path;

namespace Pelratix.UI.Chat;

/// <summary>The conversation page for a contact or a group.</summary>
[Route("/chat/{Symbols}")]
[Route("/group/{GroupId:guid}")]
public partial class ChatPage : ComponentBase, IAsyncDisposable
{
	private readonly HashSet<Guid> _revealed = new();
	private const int PhotoSide = 2048;
	private const long MaxFileSize = 16L * 1024 * 1024;
	private const string CallGlass = "bg-(--g-round) [-webkit-backdrop-filter:blur(var(--blur-control))] [backdrop-filter:blur(var(--blur-control))] shadow-[inset_0_0_0_1px_var(--g-edge-round),var(--g-shadow-round)]";
	private const string FindButton = "focus-ring disabled-dim grid size-7 shrink-0 cursor-pointer place-items-center rounded-full border-0 bg-tint/10 p-0 phone:size-[35px] text-label shadow-[inset_0_0_0_1px_var(--g-edge)] transition hover:bg-tint/16 active:scale-97";
	private ElementReference _feed;
	private ElementReference _page;
	private ElementReference _findInput;
	private IJSObjectReference? _module;
	private IJSObjectReference? _follower;
	private IJSObjectReference? _presses;
	private IJSObjectReference? _pressModule;
	private DotNetObjectReference<ChatPage>? _owner;
	private AttachMenu? _attachMenu;
	private MessageMenu? _messageMenu;
	private Attachment? _pending;
	private string? _pendingUrl;
	private bool _isChoosingLifetime;
	private bool _isMicRefused;
	private Message? _viewed;
	private IBrowserFile? _tooLarge;
	private Guid? _menuFor;
	private Guid? _thread;
	private object? _copied;
	private Message? _reported;
	private object? _unblocked;
	private ReportOutcome? _reportOutcome;
	private bool _isDisposed;
	/// <summary>The routed conversation is gone, and the page is leaving for the list.</summary>
	private bool _isGone;
	private bool _isOpened;
	private RecordingStage _recordingStage;
	private (string, Guid?)? _conversation;
	private int _drawnCount;
	private Finding? _finding;
	private (string, Guid?, string?, string?, string?, string?, string?)? _asked;
	private bool _isDetails;
	private Guid? _shownMatch;
	private bool _isFindFocusDue;
	private VideoPreparing? _preparing;
	private Notice? _notice;
	private bool _isShareDue;

	/// <summary>The peer's wallet symbols when reaching a contact, empty when arriving from the group route.</summary>
	[Parameter]
	public string Symbols { get; set; } = string.Empty;
	[Parameter]
	public Guid? GroupId { get; set; }
	/// <summary>The `?at=` query: the id of the match shown first.</summary>
	[SupplyParameterFromQuery(Name = "at")]
	public string? At { get; set; }
	/// <summary>The `?info=1` query, which opens the details drawer.</summary>
	[SupplyParameterFromQuery(Name = "info")]
	public string? Info { get; set; }
	/// <summary>The verification stage shown, if any.</summary>
	private VerifyStage? _verifying;
	/// <summary>The `?verify=mismatch` query opens the details drawer at the verification stage that tells the two codes differ.</summary>
	[SupplyParameterFromQuery(Name = "verify")]
	public string? Verify { get; set; }
	/// <summary>The `?q=` search term, which opens the find sheet with the conversation.</summary>
	[SupplyParameterFromQuery(Name = "q")]
	public string? Sought { get; set; }
	/// <summary>The `?voice=1` query, which starts a recording as the peer arrives.</summary>
	[SupplyParameterFromQuery(Name = "voice")]
	public string? Voice { get; set; }
	/// <summary>The `?shared=1` query, read once the conversation has loaded, which offers the shared content in the composer.</summary>
	[SupplyParameterFromQuery(Name = "shared")]
	public string? Shared { get; set; }
	[Inject]
	private Session Session { get; set; } = null!;
	[Inject]
	private Conversation Conversation { get; set; } = null!;
	[Inject]
	private CallMedia Calls { get; set; } = null!;
	[Inject]
	private GroupMedia GroupCalls { get; set; } = null!;
	[Inject]
	private VoicePlayback Playback { get; set; } = null!;
	[Inject]
	private Recording Recording { get; set; } = null!;
	[Inject]
	private Photos Photos { get; set; } = null!;
	[Inject]
	private HostKind Host { get; set; } = null!;
	[Inject]
	private NavigationManager Navigation { get; set; } = null!;
	[Inject]
	private IJSRuntime Script { get; set; } = null!;
	[Inject]
	private WindowSize WindowSize { get; set; } = null!;
	private string Title => Conversation.Group?.Name ?? Conversation.Contact?.Title ?? string.Empty;
	private bool IsAddressTitle => Conversation.Group is null && string.IsNullOrWhiteSpace(Conversation.Contact?.Name);
	private IReadOnlyList<string>? GroupSeeds =>
		Conversation.Group is { } seeded
			? seeded.Members.Select(member => member.Symbols).ToList()
			: null;
	private bool CanCall => !IsInCall && (Conversation.Group is { } dialed ? dialed.Has(Conversation.Self) : Conversation.Contact is not null);
	private bool IsInCall => Conversation.Group is { } group
		? Session.Conference?.Current is { IsOver: false, State: GroupCallState.Joined } current && current.Group == group.Id
		: Session.Telephone?.Current is { IsOver: false, State: not CallState.Ringing } call && call.Peer == Conversation.Contact?.Address;
	private bool IsBlocked => Conversation.Contact?.BlockedAt.HasValue is true;
	private double MenuGap => WindowSize.IsPhone ? 10 : 6;
	private static string BlockedTitle => SplitBlocked().Title;
	private static string? BlockedLead => SplitBlocked().Lead;
	private static (string Title, string? Lead) SplitBlocked()
	{
		var banner = Messages.Contact.BlockedBanner;
		var cut = banner.IndexOf(". ", StringComparison.Ordinal);
		return cut < 0
			? (banner, null)
			: (banner[..(cut + 1)], banner[(cut + 2)..]);
	}
	private static string EncryptedNote => Messages.Dialogue.EncryptedNote.Replace(". ", ".\n");
	private bool IsVerifiedTitle => Conversation.Group is null && Conversation.Contact?.VerifiedAt.HasValue is true;
	private string? TitleSubtitle
	{
		get
		{
			if (Conversation is not { } conversation)
				return Subtitle;
			if (conversation.Group is not null)
				return Subtitle;

			if (conversation.Typist is not null)
				return Subtitle;
			return conversation.Contact is { VerifiedAt: not null, BlockedAt: null } && !IsInCall ? null : Subtitle;
		}
	}
	/// <summary>The line under the title: who is typing, the group's member and verified counts, or the contact's verification, call and block state.</summary>
	private string Subtitle
	{
		get
		{
			Conversation conversation = Conversation;
			if (conversation?.Group is { } group)
				return conversation.Typist is { } typist
					? conversation.Names(typist) + " " + Messages.Dialogue.Typing
					: Pelratix.UI.Words.Counts.Of(group.Members.Count, Messages.Groups.MemberOne, Messages.Groups.MemberFew, Messages.Groups.MemberMany)
						+ " · " + Pelratix.UI.Words.Counts.Of(conversation.Verified, Messages.Groups.VerifiedOne, Messages.Groups.VerifiedMany, Messages.Groups.VerifiedMany);
			if (conversation?.Typist is not null)
				return Messages.Dialogue.Typing;
			if (IsInCall)
				return (Conversation.Contact?.VerifiedAt.HasValue is true ? Messages.Common.Verified : Messages.Common.Unverified) + " · " + Messages.Calls.InCall;
			if (conversation?.Contact is not { } contact)
				return Messages.Common.Unverified;
			if (contact.BlockedAt.HasValue)
				return (contact.VerifiedAt.HasValue ? Messages.Common.Verified : Messages.Common.Unverified) + " · " + Messages.Contact.Blocked;
			return contact.VerifiedAt.HasValue ? Messages.Common.Verified : Messages.Common.Unverified;
		}
	}
	private Guid? Marked => _finding?.Shown ?? Conversation.ReplyingTo?.Id;
	private string? FindStatus => _finding is not { IsTyped: true } finding
		? null
		: finding.Matches is { Count: 0 }
			? Messages.Search.Nothing
			: Messages.Format(Messages.Dialogue.FindCount, finding.Current + 1, finding.Matches.Count);
	private TimeSpan? Lifetime => Conversation.Group?.Lifetime ?? Conversation.Contact?.Lifetime;
	private string? ComposerKey => Conversation.Group?.Id.ToString() ?? Conversation.Contact?.Address.Symbols;
	private string? Editing => Conversation.Editing?.Letter is Note edited ? edited.Body : null;
	private void Unfocus()
	{
		if (Conversation.Editing is not null)
			Conversation.CancelEdit();
		else
			Conversation.CancelReply();
	}
	// The reply tray's two-line labels: who, then a snippet of what was said.
	private (string Author, string Body)? Replying => Conversation.ReplyingTo is { } replied
		? (Conversation.AuthorOf(replied), Conversation.TextOf(replied))
		: null;

	public async ValueTask DisposeAsync()
	{
		GC.SuppressFinalize(this);
		_isDisposed = true;
		Conversation.Changed -= OnChanged;
		Recording.Changed -= OnRecording;
		Conversation.Close();
		await ReleaseAsync();
	}

	/// <summary>Invoked from the page's JavaScript when a long press or a secondary click lands on a bubble - the menu opens with an anchor rectangle taken from the element itself.</summary>
	[JSInvokable]
	public async Task OpenMenuAsync(string id, double top, double left, double width, double height, double viewportWidth, double viewportHeight)
	{
		if (!Guid.TryParse(id, out Guid letter) || Conversation.Letters.FirstOrDefault(a => a.Id == letter) is not { } message)
			return;
		var copies = await CopiesAsync(message);
		var anchorRight = message.Direction == Direction.Outgoing ? left + width : left;
		await _messageMenu!.OpenAsync(message, copies, anchorRight, top + height + MenuGap, top - MenuGap);
	}

	protected override async Task OnParametersSetAsync()
	{
		if (Session.Stage != Stage.Open)
		{
			Navigation.NavigateTo("/", forceLoad: false, replace: true);
			return;
		}
		var key = (Symbols, GroupId);
		if (_conversation != key)
		{
			_conversation = key;
			await LeaveConversationAsync();
			if (!await OpenConversationAsync())
				return;
		}

		_isShareDue |= Shared is "1";
		var opening = (Symbols, GroupId, At, Sought, Info, Verify, Voice);
		if (_asked == opening)
			return;
		_asked = opening;
		_finding = Sought is { } term
			? Finding.Of(term, Conversation.Letters, Guid.TryParse(At, out var shown) ? shown : null)
			: null;
		_isFindFocusDue = _finding is { IsTyped: false };
		if (Info is not null && (Conversation.Contact is not null || Conversation.Group is not null))
		{
			_isDetails = true;
			_thread = null;
		}

		if (Verify is not null && Conversation.Contact is not null)
			_verifying = Verify is "mismatch" ? VerifyStage.Mismatch : VerifyStage.Compare;
		if (Voice is not null && Conversation.Contact is { BlockedAt: null })
			await StartVoiceAsync();
	}

	private async Task StartVoiceAsync()
	{
		if (!await Recording.StartAsync(CancellationToken.None))
		{
			_isMicRefused = true;
			return;
		}
		Recording.Lock();
	}

	/// <summary>Resets the page's state for the conversation being left, cancelling any recording.</summary>
	private async Task LeaveConversationAsync()
	{
		_thread = null;
		_isDetails = false;
		_verifying = null;
		_menuFor = null;
		_viewed = null;
		_tooLarge = null;
		DiscardPending();
		_isChoosingLifetime = false;
		_isMicRefused = false;
		_finding = null;
		_asked = null;
		if (Recording.Stage != RecordingStage.Idle)
			await Recording.CancelAsync(CancellationToken.None);
	}

	/// <summary>Opens the conversation for the routed peer, or for the routed group.</summary>
	private async Task<bool> OpenConversationAsync()
	{
		Conversation.Changed -= OnChanged;
		switch (await Conversation.OpenAsync(
			GroupId is null && Address.TryParse(Symbols, out Address address) ? address : null,
			GroupId,
			CancellationToken.None))
		{
			case Opening.Missing:
				_isGone = true;
				Navigation.NavigateTo("/chats", forceLoad: false, replace: true);
				return false;
			case Opening.Overtaken:
				// A newer chain owns the page.
				_conversation = null;
				return false;
			default:
				Conversation.Changed += OnChanged;
				Recording.Changed -= OnRecording;
				Recording.Changed += OnRecording;
				_isOpened = false;
				return true;
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			_owner = DotNetObjectReference.Create(this);
			try
			{
				_module = await Script.InvokeAsync<IJSObjectReference>("import", "./_content/Pelratix.UI/Chat/ChatPage.razor.js");
				_follower = await _module.InvokeAsync<IJSObjectReference>("follow", _feed, _page, _owner);
				_pressModule = await Script.InvokeAsync<IJSObjectReference>("import", "./_content/Pelratix.UI/modules/presses.js");
				_presses = await _pressModule.InvokeAsync<IJSObjectReference>("watch", _feed, _owner, "message", "OpenMenuAsync");
			}
			catch (JSException) when (_isGone)
			{
				// The page has left for the list before its elements reached the script.
				await ReleaseAsync();
				return;
			}
			if (_isDisposed)
				await ReleaseAsync();
		}

		if (_follower is null)
			return;
		if (_isShareDue)
		{
			_isShareDue = false;
			await _follower.InvokeVoidAsync("takeShared");
		}

		await FollowAsync();
		if (_finding?.Shown != _shownMatch)
		{
			_shownMatch = _finding?.Shown;
			if (_shownMatch is { } shownId)
				await _follower.InvokeVoidAsync("show", shownId.ToString());
		}
		// The find field takes focus once, when the sheet has just opened.
		if (_isFindFocusDue && _finding is not null)
		{
			_isFindFocusDue = false;
			await _findInput.FocusAsync();
		}
	}

	private async Task ReleaseAsync()
	{
		var follower = _follower;
		var presses = _presses;
		var pressModule = _pressModule;
		var module = _module;
		_follower = null;
		_presses = null;
		_pressModule = null;
		_module = null;
		try
		{
			if (follower is not null)
			{
				await follower.InvokeVoidAsync("dispose");
				await follower.DisposeAsync();
			}

			if (presses is not null)
			{
				await presses.InvokeVoidAsync("dispose");
				await presses.DisposeAsync();
			}

			if (pressModule is not null)
				await pressModule.DisposeAsync();
			if (module is not null)
				await module.DisposeAsync();
		}
		catch (Exception ex) when (ex is JSDisconnectedException or TaskCanceledException)
		{
			// The browser is gone already.
		}

		_owner?.Dispose();
		_owner = null;
	}

	/// <summary>Keeps the conversation following the newest line: on open it scrolls to the end unless a match is shown, and a newly sent line scrolls along.</summary>
	private async Task FollowAsync()
	{
		int count = Conversation.Letters.Count;
		if (!_isOpened)
		{
			_isOpened = true;
			_drawnCount = count;
			if (_finding?.Shown is null)
				await _follower!.InvokeVoidAsync("toEnd", true);
			return;
		}

		if (count == _drawnCount)
			return;
		bool follow = count > _drawnCount && Conversation.Letters[^1].Direction == Direction.Outgoing;
		_drawnCount = count;
		await _follower!.InvokeVoidAsync("toEnd", follow);
	}

	private void OnRecording()
	{
		if (Recording.Stage == _recordingStage)
			return;
		_recordingStage = Recording.Stage;
		InvokeAsync(StateHasChanged);
	}

	private void OnChanged() => InvokeAsync(() =>
	{
		if (_finding is { } open)
			_finding = Finding.Of(open.Query, Conversation.Letters, open.Shown);
		StateHasChanged();
	});

	/// <summary>Searches the loaded slice as the find field changes; the field a closing Escape empties stays closed.</summary>
	private void Find(string? query) => _finding = _finding is null ? null : Finding.Of(query ?? string.Empty, Conversation.Letters, null);

	/// <summary>Closes the find sheet and forgets the shown match.</summary>
	private void StopFinding()
	{
		_finding = null;
		_shownMatch = null;
	}

	/// <summary>Enter / Escape in the find field: Enter steps to the older match, Shift+Enter to the newer one, and Escape closes the sheet.</summary>
	private void FindKey(KeyboardEventArgs? key)
	{
		if (_finding is not { } open || key is null)
			return;
		switch (key.Key)
		{
			case "Enter" when key.IsComposing:
				return;
			case "Enter" when key.ShiftKey:
				_finding = open.Newer();
				break;
			case "Enter":
				_finding = open.Older();
				break;
			case "Escape":
				StopFinding();
				break;
		}
	}

	/// <summary>A run's sender name, shown above its first bubble for incoming lines in a group.</summary>
	private string? AuthorOf(Block.Run run) =>
		Conversation.IsGroup && run.Messages[0].Direction == Direction.Incoming
			? Conversation.Names(run.Messages[0].Peer)
			: null;

	/// <summary>A run's avatar seed: the sender's symbols, just while the name label shows for that run.</summary>
	private string? SeedOf(Block.Run run) => AuthorOf(run) is not null ? run.Messages[0].Peer.Symbols : null;

	/// <summary>Returns to the chat list.</summary>
	private void Back() => Navigation.NavigateTo("/chats");

	/// <summary>The title's Details button: toggles the peer's or group's details in the drawer, leaving the thread view.</summary>
	private void OpenDetails()
	{
		_thread = null;
		_isDetails = !_isDetails;
	}

	/// <summary>The Details drawer's Find button: opens the search field over the conversation.</summary>
	private void FindFromDetails()
	{
		_finding ??= Finding.Empty;
		_isFindFocusDue = true;
		// A windowed host keeps the drawer open beside the search.
		if (!Host.IsWindowed)
			_isDetails = false;
	}

	/// <summary>Starts a call with the group or the contact.</summary>
	private Task DialAsync(bool video)
	{
		if (Conversation.Group is { } group)
			return GroupCalls.DialAsync(group.Id, video);
		if (Conversation.Contact is not { } contact)
			return Task.CompletedTask;
		return Calls.DialAsync(contact.Address, video);
	}

	/// <summary>Lifts the block and shows the inline acknowledgement.</summary>
	private async Task UnblockAsync()
	{
		if (Conversation.Contact is not { } contact)
			return;
		await Session.UnblockAsync(contact.Address, CancellationToken.None);
		_unblocked = new();
	}

	/// <summary>Sends the compose text and any pending attachment; while editing, the text is saved as the edit instead.</summary>
	private async Task SendAsync(string text)
	{
		if (Conversation.Editing is not null)
		{
			await Conversation.SaveEditAsync(text, CancellationToken.None);
			return;
		}
		if (_pending is { } attachment)
		{
			DiscardPending();
			await Conversation.SendAsync(attachment, CancellationToken.None);
		}

		if (text.Length > 0)
			await Conversation.SendAsync(text, CancellationToken.None);
	}

	/// <summary>Discards the pending attachment and its preview.</summary>
	private void DiscardPending()
	{
		_pending = null;
		_pendingUrl = null;
	}

	/// <summary>Reports the compose text as typing.</summary>
	private Task TypingAsync() => Conversation.TypingAsync(CancellationToken.None);

	/// <summary>Retries sending a failed message.</summary>
	private Task RetryAsync(Message message) => Conversation.RetryAsync(message, CancellationToken.None);

	/// <summary>Opens a photo's preview.</summary>
	private void OpenPhoto(Message message) => _viewed = message;

	/// <summary>The photo preview's Reply button: the reply tray opens, the preview goes.</summary>
	private void ReplyToViewed()
	{
		if (_viewed is not null)
			Conversation.Reply(_viewed);
		_viewed = null;
	}

	/// <summary>The photo preview's Save button, for the viewed message.</summary>
	private async Task SaveViewedAsync()
	{
		if (_viewed is not null)
			await SaveFileAsync(_viewed);
	}

	/// <summary>The photo preview's Delete button: the preview closes and the message goes.</summary>
	private async Task DeleteViewedAsync()
	{
		var message = _viewed;
		_viewed = null;
		if (message is not null)
			await Conversation.RemoveAsync(message);
	}

	/// <summary>Sends a finished voice recording as a message.</summary>
	private Task SendVoiceAsync(VoiceRecording recording) =>
		Conversation.SendAsync(new VoiceNote(recording.Duration, recording.MediaType, recording.Content)
		{
			WrittenAt = Session.Clock.GetUtcNow()
		}, CancellationToken.None);

	/// <summary>Opens a file or saves it: a windowed host previews PDFs and plain text, everything else is saved.</summary>
	private async Task OpenFileAsync(Message message)
	{
		if (Host.IsWindowed && message.Letter is Attachment { MediaType: "application/pdf" or "text/plain" })
			_viewed = message;
		else
			await SaveFileAsync(message);
	}

	/// <summary>Saves an attached file through the page's script.</summary>
	private async Task SaveFileAsync(Message message)
	{
		if (message.Letter is not Attachment file || await Photos.UrlOfAsync(message) is not { } url)
			return;
		try { await Script.InvokeVoidAsync("pelratix.photo.save", url, file.Name, file.MediaType); }
		catch (JSException) { }
	}

	/// <summary>Marks the message played, and for a voice note toggles its clip.</summary>
	private async Task PlayAsync(Message message)
	{
		if (message.Letter is VideoNote)
		{
			await Conversation.PlayedAsync(message, CancellationToken.None);
			return;
		}

		if (message.Letter is not VoiceNote voice)
			return;
		await Conversation.PlayedAsync(message, CancellationToken.None);
		await Playback.ToggleAsync(message.Id, voice, Conversation.AuthorOf(message), CancellationToken.None);
	}

	/// <summary>Discards the recording, stopping its clip first when it is the one playing.</summary>
	private async Task DiscardRecordingAsync()
	{
		if (Playback.Current == Recording.RecordedId)
			await Playback.StopAsync(CancellationToken.None);
		await Recording.CancelAsync(CancellationToken.None);
	}

	private Task OpenAttachMenuAsync(MenuOpening opening) => _attachMenu?.OpenAsync(opening) ?? Task.CompletedTask;

	private Task AttachAsync(IBrowserFile file) => AttachAsync(file, true);

	/// <summary>Attaches each picked file; a single file waits in the preview, several are sent at once.</summary>
	private async Task AttachAllAsync(IReadOnlyList<IBrowserFile> files)
	{
		bool canWait = files.Count == 1;
		foreach (IBrowserFile file in files)
			await AttachAsync(file, canWait);
	}

	private Task PasteAsync(InputFileChangeEventArgs change) => AttachAllAsync(AttachMenu.Picked(change));

	[JSInvokable]
	public void VideoStarted(string poster, double seconds)
	{
		_preparing = new VideoPreparing(poster, TimeSpan.FromSeconds(seconds), 0);
		StateHasChanged();
	}

	[JSInvokable]
	public void VideoProgress(int percent)
	{
		if (_preparing is null)
			return;
		_preparing = _preparing.Value with { Percent = percent };
		StateHasChanged();
	}

	[JSInvokable]
	public void VideoEnded()
	{
		_preparing = null;
		StateHasChanged();
	}

	[JSInvokable]
	public void VideoAsFile() => Tell(Messages.Dialogue.VideoAsFile);

	[JSInvokable]
	public void VideoFailed()
	{
		string text = Messages.Dialogue.VideoNotPrepared;
		Tell(CultureInfo.CurrentCulture.TextInfo.ToUpper(text[0]) + text[1..]);
	}

	[JSInvokable]
	public void VideoTooLong(double longest) =>
		Tell(Messages.Format(Messages.Dialogue.TooLongLead, Pelratix.UI.Words.Times.Clock(TimeSpan.FromSeconds(Math.Floor(longest)))));

	[JSInvokable]
	public void TooManyDropped(int most) => Tell(Messages.Format(Messages.Dialogue.DropTooMany, most));

	private void Tell(string text)
	{
		_notice = new Notice(text);
		StateHasChanged();
	}

	private async Task CancelVideoAsync()
	{
		if (_follower is not null)
			await _follower.InvokeVoidAsync("cancelVideo");
	}

	/// <summary>Reads a picked file into an attachment: a too-large file is refused, a photo is re-encoded, and it is either held for the preview or sent at once.</summary>
	private async Task AttachAsync(IBrowserFile file, bool canWait)
	{
		if (file.Size > MaxFileSize)
		{
			_tooLarge = file;
			return;
		}

		byte[] content = await ReadAsync(file);
		if (canWait)
			_tooLarge = null;
		string mediaType = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType;
		Attachment attachment = new Attachment(file.Name, mediaType, content)
		{
			WrittenAt = Session.Clock.GetUtcNow()
		};
		if (!Photos.IsPhoto(attachment))
		{
			await Conversation.SendAsync(attachment, CancellationToken.None);
			return;
		}

		attachment = await ReencodeAsync(attachment) ?? attachment;
		if (canWait)
		{
			_pending = attachment;
			_pendingUrl = "data:" + attachment.MediaType + ";base64," + Convert.ToBase64String(attachment.Content);
			return;
		}

		await Conversation.SendAsync(attachment, CancellationToken.None);
	}

	private static async Task<byte[]> ReadAsync(IBrowserFile file)
	{
		await using Stream stream = file.OpenReadStream(MaxFileSize);
		return await ReadAllAsync(stream);
	}

	private static async Task<byte[]> ReadAllAsync(Stream stream)
	{
		using var buffer = new MemoryStream();
		await stream.CopyToAsync(buffer);
		return buffer.ToArray();
	}

	/// <summary>Redraws a photo as a JPEG no larger than the photo side; null when the script can't.</summary>
	private async Task<Attachment?> ReencodeAsync(Attachment photo)
	{
		try
		{
			await using IJSStreamReference drawn = await Script.InvokeAsync<IJSStreamReference>("pelratix.photo.reencode", photo.Content, photo.MediaType, PhotoSide);
			await using Stream stream = await drawn.OpenReadStreamAsync(MaxFileSize);
			byte[] content = await ReadAllAsync(stream);
			return photo with { Name = IOPath.GetFileNameWithoutExtension(photo.Name) + ".jpg", MediaType = "image/jpeg", Content = content };
		}
		catch (JSException)
		{
			return null;
		}
	}

	/// <summary>Sets how long new messages last, for the group or the contact.</summary>
	private async Task SetLifetimeAsync(TimeSpan? lifetime)
	{
		if (Session.Correspondence is not { } correspondence)
			return;
		if (Conversation.Group is { } group)
			await correspondence.Groups.SetLifetimeAsync(group.Id, lifetime, CancellationToken.None);
		else if (Conversation.Contact is { } contact)
			await correspondence.SetLifetimeAsync(contact.Address, lifetime, CancellationToken.None);
	}

	/// <summary>The per-member delivery of an outgoing group message: name, symbols and the best delivery each member reached.</summary>
	private async Task<IReadOnlyList<(string, string, Delivery)>> CopiesAsync(Message? message)
	{
		if (message is not { Group: not null, Direction: Direction.Outgoing } || Session.Archive is not { } archive)
			return Array.Empty<(string, string, Delivery)>();
		var transfers = await ((ITransfers)archive).TransfersAsync(message.Id, CancellationToken.None);
		return transfers
			.GroupBy(copy => copy.Member)
			.Select(member => (Conversation.Names(member.Key), member.Key.Symbols, Best(member)))
			.ToList();
	}

	private static Delivery Best(IEnumerable<Transfer> copies) =>
		copies
			.Select(copy => copy.Delivery)
			.OrderBy(delivery => delivery switch
			{
				Delivery.Delivered => 0,
				Delivery.Sent => 1,
				Delivery.Sending => 2,
				_ => 3,
			})
			.First();

	/// <summary>Reports the reported message's sender, then removes the message.</summary>
	private async Task SendReportAsync(ReportChoice choice)
	{
		if (_reported is not { } message)
			return;
		bool delivered = await Session.ReportAsync(message.Peer, choice.Reason, [message], message.Group, choice.IsBlocking, CancellationToken.None);
		_reported = null;
		_reportOutcome = new ReportOutcome(delivered);
		await Conversation.RemoveNowAsync(message);
	}

	private async Task OpenLetterMenuAsync((Message Message, MenuOpening Opening) asked)
	{
		var copies = await CopiesAsync(asked.Message);
		await _messageMenu!.OpenAsync(asked.Message, copies, asked.Opening);
	}

	/// <summary>Copies a message's text to the clipboard.</summary>
	private async Task CopyAsync(Message message)
	{
		string text = Pelratix.UI.Words.LetterText.Typed(message.Letter);
		if (text.Length == 0)
			return;
		await Script.InvokeVoidAsync("pelratix.copy", text);
		_copied = new();
	}

	private void OpenThread(Guid root)
	{
		_isDetails = false;
		_thread = root;
	}

	/// <summary>A thread's messages, grouped into runs by direction.</summary>
	private IEnumerable<Block.Run> ThreadRuns(Guid root)
	{
		var run = new List<Message>();
		foreach (Message message in Conversation.Thread(root))
		{
			if (run.Count > 0 && run[0].Direction != message.Direction)
			{
				yield return new Block.Run([.. run]);
				run.Clear();
			}
			run.Add(message);
		}

		if (run.Count > 0)
			yield return new Block.Run([.. run]);
	}

	private bool CanReact(Message message) =>
		!IsBlocked
		&& (Conversation.Group?.Has(Conversation.Self) ?? true)
		&& Reactions.CanTake(message)
		&& !IsHidden(message);

	private Task ReactAsync((Message Message, string Reaction) asked) =>
		!CanReact(asked.Message)
			? Task.CompletedTask
			: Conversation.ReactAsync(asked.Message, asked.Reaction, CancellationToken.None);

	private bool IsHidden(Message message) =>
		!_revealed.Contains(message.Id) && Objectionable.Hides(message, Session.FiltersObjectionable);

	private void Reveal(Message message) => _revealed.Add(message.Id);

	/// <summary>A notice line between messages: its glyph, text and time, and an optional link.</summary>
	private static RenderFragment LineOf(Block.Line line) => builder =>
	{
		builder.OpenElement(0, "p");
		builder.AddAttribute(1, "class", "m-0 flex flex-wrap items-center justify-center gap-[3px] px-[13px] py-[5px] text-center text-footnote " + LineShapes.ToneOf(line.Tone));
		if (LineShapes.Of(line.Glyph) is { } shape)
		{
			builder.OpenComponent<Icon>(2);
			builder.AddComponentParameter(3, "Shape", shape);
			builder.AddComponentParameter(4, "Class", "size-[11px] shrink-0");
			builder.AddComponentParameter(5, "Stroke", 2.25);
			builder.CloseComponent();
		}

		if (line.Id.StartsWith("day-", StringComparison.Ordinal))
		{
			builder.OpenElement(6, "span");
			builder.OpenElement(7, "b");
			builder.AddAttribute(8, "class", "font-semibold");
			builder.AddContent(9, line.Text);
			builder.CloseElement();
			builder.AddContent(10, " ");
			builder.AddContent(11, line.Time);
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(12, "span");
			builder.AddContent(13, line.Time is null ? line.Text : line.Text + " · " + line.Time);
			builder.CloseElement();
		}

		if (line.Link is not null && line.Route is not null)
		{
			builder.OpenElement(14, "a");
			builder.AddAttribute(15, "class", "inline-link basis-full font-semibold");
			builder.AddAttribute(16, "href", line.Route);
			builder.AddContent(17, line.Link);
			builder.CloseElement();
		}

		builder.CloseElement();
	};

	private sealed class Notice
	{
		public Notice(string text)
		{
			Text = text;
		}

		public string Text { get; }
	}
}
