using Pelratix.Client;
using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.UI.Chat;
using Pelratix.UI.Words;

using System.Threading;

namespace Pelratix.UI.Chats;

/* The letters that arrive while the app is in sight: the chime, and the banner
   across the top of the list — the way an inbox puts a name to the fresh mark,
   because the row the mark ringed may have been scrolled down or filtered away.

   The notice is enough to decide whether a letter is worth a trip: who wrote,
   and what they wrote. A tap on it opens the chat. */
public sealed class LetterArrivals : IDisposable
{
    /* How close together the chime answers. A second one under the first would
       turn a thread's letters into noise. */
    public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(2);

    /* How long the banner stays before it puts itself away, in case the finger
       never comes. */
    public static readonly TimeSpan Showing = TimeSpan.FromSeconds(4);

    public LetterArrivals(
        Session session,
        Conversation conversation,
        ISounds sounds,
        ISystemNotices notices,
        TimeProvider clock,
        IWording wording)
    {
        _session      = session;
        _conversation = conversation;
        _sounds       = sounds;
        _notices      = notices;
        _clock        = clock;
        _wording      = wording;
    }

    /* The banner on the latest letter, or nothing. */
    public LetterNotice? Latest { get; private set; } = null;

    /* The page repaints: a banner appeared, or the one there put itself away. */
    public event Action? Changed = null;

    private readonly Session _session;
    private readonly Conversation _conversation;
    private readonly ISounds _sounds;
    private readonly ISystemNotices _notices;
    private readonly TimeProvider _clock;
    private readonly IWording _wording;

    /* Written by the correspondence's task, read by the UI thread and Dispose. */
    private readonly Lock _noticing = new();

    /* Only the UI thread sets this. */
    private bool _isListening = false;

    private Correspondence? _watched;
    private DateTimeOffset  _chimedAt = DateTimeOffset.MinValue;

    /* The timer that puts the banner away again. */
    private ITimer? _hiding = null;

    /* The page is alive. Nothing watches while it is not. */
    public void Listen()
    {
        // A second Listen would add Watch to Session.Changed again.
        if (_isListening) return;
        _isListening = true;
        _session.Changed += Watch;
        // This picks up a correspondence that existed before Listen was called.
        Watch();
    }

    /* The banner has answered, and comes down now rather than when its timer
       runs out. */
    public void Dismiss() => Hide(Latest);

    public void Dispose()
    {
        _session.Changed -= Watch;
        if (_watched is not null) _watched.Changed -= OnLetterAsync;
        _watched = null;
        _hiding?.Dispose();
    }

    /* A letter to look at: written to this device, not seen yet, and not one of
       the kinds that are ceremony rather than things to read.

       Internal for the test: whether a letter gets a banner is the decision, and
       opening the archive underneath it is the other thing this does. */
    internal static bool IsWritten(Message? message) =>
        message is { Direction: Direction.Incoming, IsSeen: false } &&
        message.Letter is (Note or Attachment or VoiceNote or VideoNote or Sticker);

    /* Whether the person is already on a call: a call with one person, or with
       a group. */
    private bool IsInCall
    {
        get
        {
            var call = _session.Telephone?.Current;
            if (call is not null && !call.IsOver) return true;

            var confcall = _session.Conference?.Current;
            return confcall is not null && !confcall.IsOver;
        }
    }

    private void Watch()
    {
        var now = _session.Correspondence;
        // Session.Changed can fire without a new correspondence. The early return keeps the same
        // handler from being added twice.
        if (ReferenceEquals(_watched, now)) return;

        // The old correspondence is dropped before the new one is taken, so letters arrive through
        // one subscription only.
        if (_watched is not null) _watched.Changed -= OnLetterAsync;
        _watched = now;
        if (_watched is not null) _watched.Changed += OnLetterAsync;
    }

    private async Task OnLetterAsync(Message message)
    {
        /* Only a fresh letter, while the app is in sight and no call is on. A
           letter that lands while the app is away also wakes it. */
        if (!IsWritten(message) || IsInCall) return;

        // The time is read once before the lookup, so the mute check and the chime window see the
        // same instant.
        var now    = _clock.GetUtcNow();
        var notice = await NoticeOfAsync(message, now);
        // A muted or vanished chat gets no wake notice, no chime and no banner.
        if (notice is null) return;

        // The wake notice is sent before the in-sight check, so it goes out even when the page
        // will not show a banner.
        if (_session.IsAway) _notices.Letter(_wording.WakeNotice);
        if (!_session.IsInSight) return;

        Chime(now);

        /* Nothing to point at on the screen that is being read anyway. */
        if (!_conversation.IsShowing(message)) Show(notice);
    }

    /* One chime, however many letters are in the air at once. */
    private void Chime(DateTimeOffset now)
    {
        // Letters come in on the correspondence's task, so reading and setting _chimedAt happen
        // under the lock, and two letters arriving together chime once. The sound plays outside
        // it.
        using (_noticing.EnterScope())
        {
            // The first letter always chimes, because _chimedAt starts at MinValue. A skipped
            // chime leaves _chimedAt alone, so letters at 0s, 1.5s and 2.5s chime at 0s and 2.5s
            // only.
            if (now - _chimedAt < Quiet) return;
            _chimedAt = now;
        }
        _sounds.Play(Sound.Received);
    }

    /* The banner goes up, and takes itself down later on its own. */
    private void Show(LetterNotice notice)
    {
        using (_noticing.EnterScope())
        {
            Latest = notice;

            // The previous timer is disposed so that it never fires against the new banner.
            _hiding?.Dispose();
            // An infinite period makes the timer fire once. The lambda holds this notice, so Hide
            // can tell whether it is still the banner on show.
            _hiding = _clock.CreateTimer(_ => Hide(notice), state: null,
                Showing, Timeout.InfiniteTimeSpan);
        }
        // Changed is raised outside the lock, so repaint handlers never run while it is held.
        Changed?.Invoke();
    }

    /* Put away, but only the banner that is still there: a new one may have come
       in between, and that is the one that should stay for its own four seconds. */
    private void Hide(LetterNotice? notice)
    {
        using (_noticing.EnterScope())
        {
            // This is a reference check, because records compare by value. A late timer for an
            // older banner must not take down a new banner with the same fields. Dismiss with no
            // banner passes null and does nothing.
            if (notice is null || !ReferenceEquals(Latest, notice)) return;
            Latest = null;
        }
        Changed?.Invoke();
    }

    /* The notice, or nothing when the conversation will not let it be read out:
       a muted one, or a contact or group that is not there any more.

       Points to the chat the letter is in: the group's, or the contact's. */
    private async Task<LetterNotice?> NoticeOfAsync(
        Message   message,
        DateTimeOffset now)
    {
        var archive = _session.Archive;
        if (archive is null) return null;

        if (message.Group is { } key)
        {
            var group = await archive.GroupAsync(key, CancellationToken.None);
            if (group is null || group.IsMutedAt(now)) return null;

            var names = await _session.NamesAsync(new[] { message.Peer }, CancellationToken.None);

            return new LetterNotice
                (Id: message.Id,
                 Title: group.Name,
                 Seeds: [.. group.Members.Select(member => member.Symbols)],
                /* The writer's name is on it: in a group, who wrote is the head
                   of the notice. */
                 Text: $"{names(message.Peer)}: {LetterText.Preview(message, _session.FiltersObjectionable)}",
                 Route: $"/group/{key}");
        }

        var contact = await archive.ContactAsync(message.Peer, CancellationToken.None);
        if (contact is null || contact.IsMutedAt(now)) return null;

        return new
            (Id: message.Id,
            Title: contact.Title,
            Seeds: [message.Peer.Symbols],
            Text: LetterText.Preview(message, _session.FiltersObjectionable),
            Route: $"/chat/{message.Peer.Symbols}");
    }
}

public sealed record LetterNotice(
    Guid Id,
    string Title,
    IReadOnlyList<string> Seeds,
    string Text,
    string Route);
