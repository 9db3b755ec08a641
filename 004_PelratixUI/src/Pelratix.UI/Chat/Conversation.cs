using Pelratix.Client;
using Pelratix.Client.Filtering;
using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.Core.Ports;
using Pelratix.UI.Chats;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.Extensions.Logging;

namespace Pelratix.UI.Chat;

/// <summary>
/// One conversation on screen - the shown window of a person's or a group's letters, the front of <see cref="Correspondence"/>: it
/// watches one thread, pages back, sends, and keeps the sound and the touch in step. Created by whoever shows the conversation;
/// it watches the thread only between <see cref="OpenAsync"/> and <see cref="Close"/>, and hands what arrives to the thread it
/// was opened on.
/// </summary>
public sealed partial class Conversation : IDisposable
{
    /// <summary>The gap after which a letter begins a new block.</summary>
    public static readonly TimeSpan Gap = TimeSpan.FromMinutes(5);

    /// <summary>How long a typing mark stays without a fresh one.</summary>
    public static readonly TimeSpan TypingLasts = TimeSpan.FromSeconds(6);

    /// <summary>How long to wait between the marks one sends.</summary>
    public static readonly TimeSpan TypingEvery = TimeSpan.FromSeconds(4);

    /// <summary>How long the draft rests before it is kept.</summary>
    public static readonly TimeSpan DraftPause = TimeSpan.FromSeconds(1);

    /// <summary>The letters shown at a time - the newest, to start with, and the more that paging back brings.</summary>
    public const int Window = 300;

    readonly Session _session;
    readonly Pelratix.UI.Chats.Inbox _inbox;
    readonly ISounds _sounds;
    readonly IHaptics _haptics;
    readonly HostKind _host;
    readonly TimeProvider _clock;
    readonly ILogger<Conversation> _log;

    readonly Dictionary<Guid, double> _leaving = new();

    Correspondence? _correspondence;
    SynchronizationContext? _renderer;

    /// <summary>The least the drawn share of a leaving letter moves before the screen is told.</summary>
    const double LeavingStep = 0.02;

    IReadOnlyList<Message> _loaded = Array.Empty<Message>();
    int _window = Window;
    ITimer? _typing;
    ITimer? _undo;
    ITimer? _drafting;
    string? _unsent;
    string _kept = string.Empty;
    DateTimeOffset _typingSent;

    Address _peer;
    Guid? _groupId;
    int _generation;
    int _loads;
    int _revision = -1;

    // The letters present when the thread was first read; any letter not among them reached the screen while it was open.
    HashSet<Guid>? _settled;

    /// <inheritdoc cref="Conversation" />
    public Conversation(Session session, Inbox inbox, ISounds sounds, IHaptics haptics, HostKind host, TimeProvider clock, ILogger<Conversation> log)
    {
        _session = session;
        _inbox = inbox;
        _sounds = sounds;
        _haptics = haptics;
        _host = host;
        _clock = clock;
        _log = log;
        Letters = Array.Empty<Message>();
        Blocks = Array.Empty<Block>();
        Names = a => a.Short;
    }

    /// <summary>Raised when the shown letters, the mark or the open letter changed.</summary>
    public event Action? Changed;

    /// <summary>The person whose thread is being shown, when it is one - set by <see cref="OpenAsync" />.</summary>
    public Contact? Contact { get; private set; }

    /// <summary>The group whose thread is being shown, when it is one - set by <see cref="OpenAsync" />.</summary>
    public Group? Group { get; private set; }

    /// <summary>Whether the thread is a group's.</summary>
    public bool IsGroup => Group is not null;

    /// <summary>How many of the people here are marked as verified.</summary>
    public int Verified { get; private set; }

    /// <summary>The letters on screen, oldest first.</summary>
    public IReadOnlyList<Message> Letters { get; private set; }

    /// <summary>The letters on screen gathered into the blocks they are shown as, oldest first.</summary>
    public IReadOnlyList<Block> Blocks { get; private set; }

    /// <summary>Who is writing now, when some one is - at most one person writes at a time.</summary>
    public Address? Typist { get; private set; }

    /// <summary>What was written and kept for later - empty when nothing was.</summary>
    public string? Draft => Group is { } group ? group.Draft : Contact?.Draft;

    /// <summary>The letter the next one would answer, when one was chosen.</summary>
    public Message? ReplyingTo { get; private set; }

    /// <summary>The letter being made over again, when one is - the composer then speaks it in its place.</summary>
    public Message? Editing { get; private set; }

    /// <summary>Whether letters beyond the window were left out.</summary>
    public bool HasEarlier { get; private set; }

    /// <summary>The letter taken away just now and waiting until the window runs out, when there is one.</summary>
    public Message? Removed { get; private set; }

    /// <summary>How each person here is ordinarily named - replaced by their name when they are among one's chats.</summary>
    public Func<Address, string> Names { get; private set; }

    /// <summary>One's own address.</summary>
    public Address Self => _session.Address.GetValueOrDefault();

    /// <summary>What the conversation is kept under - the group's id as text in a group, the person's address otherwise.</summary>
    public string Key => _groupId?.ToString() ?? _peer.Symbols;

    /// <summary>Shows the conversation with <paramref name="peer"/>, or with the group <paramref name="group" />.</summary>
    public async Task<Opening> OpenAsync(Address? peer, Guid? group, CancellationToken cancellationToken)
    {
        Close();

        var generation = _generation;
        _renderer = SynchronizationContext.Current;

        if (_session.Archive is not { } archive || _session.Correspondence is not { } correspondence)
            return Opening.Missing;

        _peer = peer ?? default;
        _groupId = group;

        var found = group is { } id ? await archive.GroupAsync(id, cancellationToken) : null;
        var contact = group is null && peer is { } address ? await archive.ContactAsync(address, cancellationToken) : null;
        if (generation != _generation) return Opening.Overtaken;

        Group = found;
        Contact = contact;
        if (Contact is null && Group is null) return Opening.Missing;

        _kept = Draft ?? string.Empty;
        _unsent = null;
        _drafting?.Dispose();
        _drafting = null;

        _correspondence = correspondence;
        correspondence.Changed += OnLetterAsync;
        correspondence.Leaving += OnLeaving;
        correspondence.Stopped += OnStoppedAsync;
        correspondence.Typed += OnTypedAsync;
        correspondence.Groups.Typed += OnGroupTypedAsync;
        _session.Changed += OnSessionChanged;

        await LoadAsync(cancellationToken);

        return Opening.Opened;
    }

    /// <summary>Stops watching the thread and drops what was shown.</summary>
    public void Close()
    {
        Background.Forget(KeepDraftAsync(), _log, "Keeping a draft");

        _generation++;
        _window = Window;
        HasEarlier = false;
        _leaving.Clear();

        if (_correspondence is { } correspondence)
        {
            correspondence.Changed -= OnLetterAsync;
            correspondence.Leaving -= OnLeaving;
            correspondence.Stopped -= OnStoppedAsync;
            correspondence.Typed -= OnTypedAsync;
            correspondence.Groups.Typed -= OnGroupTypedAsync;
        }

        _session.Changed -= OnSessionChanged;

        _correspondence = null;
        _settled = null;
        _typing?.Dispose();
        _typing = null;
        Typist = null;
        ReplyingTo = null;
        Editing = null;
        // Read afresh on the next opening, with the draft this closing keeps.
        Contact = null;
        Group = null;

        Background.Forget(CommitRemovalAsync(), _log, "Deleting a letter for good");
    }

    public void Dispose() => Close();

    /// <summary>Sends a new letter in this conversation.</summary>
    public Task SendAsync(string text, CancellationToken cancellationToken)
    {
        var note = new Note(text, ReplyingTo?.Id) { WrittenAt = _clock.GetUtcNow() };
        ReplyingTo = null;
        return SendAsync(note, cancellationToken);
    }

    /// <summary>Sends a note in answer to the letter that was written for it.</summary>
    public Task SendReplyAsync(string text, Guid replyTo, CancellationToken cancellationToken) =>
        SendAsync(new Note(text, replyTo) { WrittenAt = _clock.GetUtcNow() }, cancellationToken);

    /// <summary>Sends a letter in this conversation, to everyone in it when it is a group.</summary>
    public async Task SendAsync(Letter letter, CancellationToken cancellationToken)
    {
        if (_correspondence is not { } correspondence) return;

        var sent = _groupId is { } group
            ? await correspondence.Groups.SendAsync(group, letter, cancellationToken)
            : await correspondence.SendAsync(_peer, letter, cancellationToken);
        if (sent is null) return;

        if (sent.Delivery == Delivery.Failed)
            _haptics.Play(Haptic.Error);
        else if (!_host.IsWindowed)
            _sounds.Play(Sound.Sent);
    }

    /// <summary>Whether the letter reached the screen for the first time now - so a sound belongs to arriving rather than to being read.</summary>
    public bool IsNew(Message message) => _settled is not null && !_settled.Contains(message.Id);

    /// <summary>Whether this letter belongs to the conversation being shown.</summary>
    public bool IsShowing(Message message) => _correspondence is not null && Belongs(message);

    /// <summary>Tells the person one is writing, at most once every <see cref="TypingEvery"/> and only when reading marks is on.</summary>
    public async Task TypingAsync(CancellationToken cancellationToken)
    {
        var now = _clock.GetUtcNow();
        if (!_session.ShowsTyping || now - _typingSent < TypingEvery) return;
        _typingSent = now;

        if (_correspondence is not { } correspondence) return;

        if (_groupId is { } group) await correspondence.Groups.TellTypingAsync(group, cancellationToken);
        else await correspondence.TellTypingAsync(_peer, cancellationToken);
    }

    /// <summary>
    /// Holds what is written there so it is not lost, kept once it has rested for a moment and cleared when it is emptied - a
    /// conversation already closed keeps it where it last was. Must be called on the window's own thread.
    /// </summary>
    public void HoldDraft(string? text)
    {
        _unsent = text;
        _drafting?.Dispose();
        _drafting = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            Background.Forget(KeepDraftAsync(), _log, "Letting a draft go");
            return;
        }

        _drafting = _clock.CreateTimer(_ => OnRenderer(() => Background.Forget(KeepDraftAsync(), _log, "Keeping a draft")), null,
            DraftPause, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Sends again a letter that did not go through, in this conversation.</summary>
    public async Task RetryAsync(Message message, CancellationToken cancellationToken)
    {
        if (_correspondence is { } correspondence) await correspondence.RetryAsync(message.Id, cancellationToken);
    }

    /// <summary>Marks a letter for the next one written to answer.</summary>
    public void Reply(Message message)
    {
        Editing = null;
        ReplyingTo = message;
        Changed?.Invoke();
    }

    /// <summary>Lets go of the letter the next one would answer.</summary>
    public void CancelReply()
    {
        ReplyingTo = null;
        Changed?.Invoke();
    }

    /// <summary>Whether a letter one wrote may still be made over again - one's own notes, and they only in these first moments.</summary>
    public bool IsEditable(Message? message) => message is
    {
        Direction: Direction.Outgoing,
        Letter: Note
    } && Edit.IsOpen(message.At, _clock.GetUtcNow());

    /// <summary>Marks a letter to be made over again - the composer then speaks that letter in its place.</summary>
    public void BeginEdit(Message message)
    {
        ReplyingTo = null;
        Editing = message;
        Changed?.Invoke();
    }

    /// <summary>Lets go of the letter to be made over again.</summary>
    public void CancelEdit()
    {
        Editing = null;
        Changed?.Invoke();
    }

    /// <summary>Makes the letter being edited speak <paramref name="text" />.</summary>
    public async Task SaveEditAsync(string text, CancellationToken cancellationToken)
    {
        var message = Editing;
        if (message is null) return;

        Editing = null;
        Changed?.Invoke();

        if (_correspondence is null || await _correspondence.EditAsync(message.Id, text, cancellationToken) is null)
            _haptics.Play(Haptic.Error);
    }

    /// <summary>Puts <paramref name="emoji"/> on a letter for everyone in this conversation - once, and again on a different one.</summary>
    public async Task ReactAsync(Message message, string emoji, CancellationToken cancellationToken)
    {
        // Taken again rather than trusted: the shown copy of the letter is read for one's own reaction, and choosing the same one
        // again takes it away.
        var standing = Letters.FirstOrDefault(letter => letter.Id == message.Id) ?? message;
        var taken = Reactions.Mine(standing, Self) == emoji ? null : emoji;

        if (_correspondence is null || await _correspondence.ReactAsync(message.Id, taken, cancellationToken) is null)
            _haptics.Play(Haptic.Error);
    }

    /// <summary>Takes a letter away, holding the removal until the window ends so it can be taken back instead.</summary>
    public async Task RemoveAsync(Message message)
    {
        await CommitRemovalAsync();

        Removed = message;
        Arrange();

        _undo = _clock.CreateTimer(_ => OnRenderer(() => Background.Forget(CommitRemovalAsync(), _log, "Deleting a letter for good")),
            null, Toast.Lifetime, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Takes a letter away at once, without holding it for a window first - used when it was just sent and failed.</summary>
    public async Task RemoveNowAsync(Message message)
    {
        await CommitRemovalAsync();

        _loaded = _loaded.Where(letter => letter.Id != message.Id).ToList();
        Arrange();

        if (_session.Archive is { } archive) await archive.RemoveAsync(message.Id, CancellationToken.None);
    }

    /// <summary>Takes back the removal still held, so the letter shows again.</summary>
    public void Undo()
    {
        _undo?.Dispose();
        _undo = null;
        Removed = null;
        Arrange();
    }

    /// <summary>Marks a message as played once one has played it, and writes that down for the others.</summary>
    public async Task PlayedAsync(Message message, CancellationToken cancellationToken)
    {
        if (message.IsPlayed || message.Direction == Direction.Outgoing) return;
        if (_session.Archive is not { } archive) return;

        await archive.PlayedAsync(message.Id, cancellationToken);

        _loaded = _loaded.Select(letter => letter.Id == message.Id ? letter with { IsPlayed = true } : letter).ToList();
        Arrange();
    }

    /// <summary>A letter's author and what it said, for a screen that quotes it - or <see langword="null" /> when it is not shown.</summary>
    public (string Author, string Text)? Quote(Guid id)
    {
        var message = _loaded.FirstOrDefault(message => message.Id == id);
        return message is null ? null : (AuthorOf(message), Objectionable.Hides(message, _session.FiltersObjectionable) ? Messages.Filter.Hidden : TextOf(message));
    }

    /// <summary>Whether a letter is one's own.</summary>
    public bool IsOwn(Guid id) => _loaded.Any(message => message.Id == id && message.Direction == Direction.Outgoing);

    /// <summary>The letters gathered in one thread - the letter itself and those put into it, oldest first.</summary>
    public IReadOnlyList<Message> Thread(Guid root) => Letters
        .Where(message => message.Id == root || message.Letter is Note { ReplyTo: { } replyTo } && replyTo == root)
        .ToList();

    /// <summary>Who wrote a letter - its author's name, or "You".</summary>
    public string AuthorOf(Message message) => message.Direction == Direction.Outgoing
        ? Messages.Common.You
        : IsGroup
            ? Names(message.Peer)
            : Contact?.Title ?? string.Empty;

    /// <summary>The readable words of a note, or a plain label for the other letters.</summary>
    public static string TextOf(Message message) => message.Letter is Note note ? Marks.Plain(note.Body) : LetterText.Preview(message);

    async Task LoadAsync(CancellationToken cancellationToken)
    {
        if (_session.Archive is not { } archive) return;

        var generation = _generation;
        var load = ++_loads;
        var peer = _peer;
        var group = _groupId;
        var revision = _session.Revision;

        if (group is { } id)
        {
            await archive.SeeGroupAsync(id, _clock.GetUtcNow(), cancellationToken);
            var found = await archive.GroupAsync(id, cancellationToken);
            var window = _window;
            var letters = await archive.GroupMessagesAsync(id, window + 1, cancellationToken);

            var members = found ?? Group;
            var others = members?.Others(Self) ?? Array.Empty<Address>();

            var names = await _session.NamesAsync(others.Concat(letters.SelectMany(_session.Mentioned)).ToList(), cancellationToken);

            var verified = 0;
            foreach (var member in others)
                if (await archive.ContactAsync(member, cancellationToken) is { VerifiedAt: not null }) verified++;

            if (!Current(generation, load)) return;

            Group = found ?? Group;
            Keep(letters, window);
            Names = names;
            Verified = verified;
        }
        else
        {
            await archive.SeeAsync(peer, _clock.GetUtcNow(), cancellationToken);

            var window = _window;
            var letters = await archive.MessagesAsync(peer, window + 1, cancellationToken);
            var contact = await archive.ContactAsync(peer, cancellationToken);
            if (!Current(generation, load)) return;

            Keep(letters, window);
            Contact = contact ?? Contact;
        }

        _revision = revision;
        _inbox.Seen(Key);

        // The letters present at the first reading are settled; those a later reading finds are new to the screen.
        _settled ??= new HashSet<Guid>(_loaded.Select(letter => letter.Id));

        Arrange();
    }

    void Keep(IReadOnlyList<Message> letters, int window)
    {
        HasEarlier = letters.Count > window;
        _loaded = HasEarlier ? letters.Skip(letters.Count - window).ToList() : letters;
    }

    /// <summary>Reads the letters beyond the window as well, for a conversation that has older ones.</summary>
    public async Task ShowEarlierAsync(CancellationToken cancellationToken)
    {
        if (!HasEarlier) return;
        _window += Window;
        await LoadAsync(cancellationToken);
        Changed?.Invoke();
    }

    /// <summary>Shows who is writing in this conversation - a person's mark, when letters for this person are shown.</summary>
    Task OnTypedAsync(Address sender)
    {
        if (_groupId is null && sender == _peer) OnRenderer(() => ShowTyping(sender));
        return Task.CompletedTask;
    }

    /// <summary>Shows who is writing in this conversation - a member's mark, when this group's letters are shown.</summary>
    Task OnGroupTypedAsync(Guid group, Address member)
    {
        if (group == _groupId) OnRenderer(() => ShowTyping(member));
        return Task.CompletedTask;
    }

    void ShowTyping(Address typist)
    {
        if (!_session.ShowsTyping) return;

        Typist = typist;
        _typing?.Dispose();
        _typing = _clock.CreateTimer(_ => OnRenderer(() => { Typist = null; Changed?.Invoke(); }), null, TypingLasts,
            Timeout.InfiniteTimeSpan);
        Changed?.Invoke();
    }

    /// <summary>Reads the thread again when the letters under this conversation changed.</summary>
    void OnSessionChanged() => OnRenderer(() => { if (_session.Revision != _revision) Reload(); });

    void Reload() => Background.Forget(LoadAsync(CancellationToken.None), _log, "Reading the conversation");

    void Arrange()
    {
        var taken = Removed;
        var visible = taken is null ? _loaded : _loaded.Where(message => message.Id != taken.Id).ToList();
        Letters = visible;

        var verified = Contact is null ? null : $"/verify/{_peer.Symbols}";
        Blocks = Block.Arrange(visible, _clock.GetUtcNow(), Gap, notice => LetterText.Notice(notice, Self, Names), verified);

        Changed?.Invoke();
    }

    async Task CommitRemovalAsync()
    {
        _undo?.Dispose();
        _undo = null;

        var taken = Removed;
        if (taken is null || _session.Archive is not { } archive) return;

        Removed = null;

        _loaded = _loaded.Where(message => message.Id != taken.Id).ToList();
        await archive.RemoveAsync(taken.Id, CancellationToken.None);
        Arrange();
    }

    Task KeepDraftAsync()
    {
        _drafting?.Dispose();
        _drafting = null;

        var unsent = _unsent;
        if (unsent is null) return Task.CompletedTask;
        _unsent = null;

        var text = string.IsNullOrWhiteSpace(unsent) ? string.Empty : unsent;
        if (text == _kept) return Task.CompletedTask;
        _kept = text;

        return _groupId is { } group
            ? _session.KeepDraftAsync(group, text, CancellationToken.None)
            : _session.KeepDraftAsync(_peer, text, CancellationToken.None);
    }

    bool Belongs(Message message) => _groupId is { } group
        ? message.Group == group
        : message.Group is null && message.Peer == _peer;

    /// <summary>How far a letter has moved away in the stop animation, or <see langword="null" /> when it is not leaving.</summary>
    public double? GoneOf(Message message) => _leaving.TryGetValue(message.Id, out var gone) ? gone : null;

    /// <summary>Whether a shown letter can be stopped now - one sent on, and the people on the line still have all of it ahead of them.</summary>
    public bool CanStop(Message message) => _correspondence?.IsStoppable(message.Id) ?? false;

    /// <summary>Stops a shown letter being seen any further and takes it away for everyone on the line - a no-op when it cannot be stopped.</summary>
    public async Task StopAsync(Message message)
    {
        if (_correspondence is { } correspondence) await correspondence.StopAsync(message.Id);
    }

    /// <summary>Takes a stopped letter of this conversation away from the screen.</summary>
    Task OnStoppedAsync(Message stopped)
    {
        if (!Belongs(stopped)) return Task.CompletedTask;

        OnRenderer(() =>
        {
            _leaving.Remove(stopped.Id);
            _loaded = _loaded.Where(letter => letter.Id != stopped.Id).ToList();
            Arrange();
        });

        return Task.CompletedTask;
    }

    /// <summary>Follows how far a leaving letter has moved, telling the screen only once it moved by <see cref="LeavingStep"/> or is gone.</summary>
    void OnLeaving(Guid letter, double gone)
    {
        OnRenderer(() =>
        {
            var shown = gone >= 1;

            if (!shown && _leaving.TryGetValue(letter, out var drawn) && gone - drawn < LeavingStep) return;

            if (shown) _leaving.Remove(letter);
            else _leaving[letter] = gone;

            Changed?.Invoke();
        });
    }

    Task OnLetterAsync(Message message)
    {
        if (!Belongs(message)) return Task.CompletedTask;

        OnRenderer(() =>
        {
            // A letter that comes in from the one writing stands in the place of their mark, so the two do not both show.
            if (message.Direction == Direction.Incoming && message.Peer == Typist) Typist = null;

            if (message.Direction == Direction.Outgoing)
                Place(message);
            else
                Reload();
        });

        return Task.CompletedTask;
    }

    void Place(Message message)
    {
        _loaded = _loaded.Any(letter => letter.Id == message.Id)
            ? _loaded.Select(letter => letter.Id == message.Id ? message : letter).ToList()
            : _loaded.Append(message).TakeLast(_window).ToList();

        Arrange();
    }

    void OnRenderer(Action act)
    {
        if (_renderer is null || SynchronizationContext.Current == _renderer) act();
        else _renderer.Post(_ => act(), null);
    }

    bool Current(int generation, int load) => generation == _generation && load == _loads;
}
