/*
 * Keeps the chat list for the UI. It reads dialogues from the session archive into ChatLines, lays
 * typing hints over them, and runs a search after a pause over titles, keys and message text.
 * OpenAsync and Close are counted, so only the first open subscribes to the session and only the
 * last close unsubscribes and clears state. Session, letter and typing events are moved onto the
 * synchronization context captured at open before they touch any state. A load counter makes a
 * load that has been overtaken drop its result.
 */
using Pelratix.Client;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.Core.Ports;
using Pelratix.UI.Chat;
using Pelratix.UI.Design;
using Microsoft.Extensions.Logging;

namespace Pelratix.UI.Chats;

/// <summary>
/// The façade over `Session` for Chats. It reads the session archive through
/// `IMessages`: `DialoguesAsync` for the list and `SearchAsync` for search results.
/// Names come from `Session.NamesAsync`.
/// </summary>
public sealed class Inbox : IDisposable
{
    /// <summary>
    /// Search waits this long after each call, and a newer Search call cancels the wait.
    /// </summary>
    public static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Caps the messages requested from SearchAsync; title and key matches are not capped.
    /// </summary>
    public const int MostFound = 50;

    private readonly Session _session;
    private readonly TimeProvider _clock;
    private readonly ILogger<Inbox> _log;
    private Correspondence? _watched;
    private CancellationTokenSource? _search;
    private SynchronizationContext? _renderer;
    private int _readers;
    private int _revision = -1;
    /// <summary>
    /// Generation of the latest load: LoadAsync keeps its own number and discards its result once a
    /// newer load or Forget has raised this counter. For example, load 3 that is still awaiting
    /// when load 4 starts is dropped.
    /// </summary>
    private int _loads;
    /// <summary>
    /// Numbers each typing hint, so a timer left from a replaced hint finds a different number and
    /// leaves the newer hint alone.
    /// </summary>
    private int _hints;
    /// <summary>
    /// The lines as read, without typing hints; Lines is this list with the hints laid over it.
    /// </summary>
    private IReadOnlyList<ChatLine>? _read;
    private readonly Dictionary<string, Typist> _typists = [];

    public Inbox(Session session, TimeProvider clock, ILogger<Inbox> log)
    {
        _session = session;
        _clock = clock;
        _log = log;
        Dialogues = [];
        Query = string.Empty;
    }

    public event Action? Changed;

    public IReadOnlyList<ChatLine>? Lines { get; private set; }

    public IReadOnlyList<Dialogue> Dialogues { get; private set; }

    public string Query { get; private set; }

    public IReadOnlyList<ChatLine>? Found { get; private set; }

    public bool IsSearching => Query.Trim().Length > 0;

    public async Task OpenAsync(CancellationToken cancellationToken)
    {
        // ??= keeps the first non-null context. An open from a thread without one leaves it null,
        // and OnRenderer then runs handlers inline.
        _renderer ??= SynchronizationContext.Current;
        if (++_readers == 1) _session.Changed += OnSessionChanged;
        Watch();
        if (Lines is null || _revision != _session.Revision) await LoadAsync(cancellationToken);
    }

    public void Close()
    {
        if (--_readers > 0) return;
        _session.Changed -= OnSessionChanged;
        Watch(true);
        Forget();
    }

    public void Seen(string key)
    {
        // Returns early unless the key names an unseen line, so a repeated Seen raises no change.
        // The line is updated locally without reading the archive again, and its Tone moves only
        // from Unseen to Seen.
        if (_read is null || !_read.Any(line => line.Key == key && line.IsUnseen)) return;
        _read = _read.Select(line => line.Key != key ? line : line with
        {
            IsUnseen = false,
            Tone = line.Tone == PreviewTone.Unseen ? PreviewTone.Seen : line.Tone,
        }).ToArray();
        Show();
        Changed?.Invoke();
    }

    public Dialogue? Of(string key) => Dialogues.FirstOrDefault(dialogue => ChatLines.Key(dialogue) == key);

    public void Search(string query)
    {
        Query = query;
        // Any pending search is cancelled and Found is cleared before the new query is considered,
        // so results for an older query never appear. A blank or whitespace-only query stops here.
        _search?.Cancel();
        _search?.Dispose();
        _search = null;
        Found = null;
        Changed?.Invoke();
        if (!IsSearching) return;
        var search = new CancellationTokenSource();
        _search = search;
        Background.Forget(SearchAfterPauseAsync(query, search.Token), _log, "Searching the conversations");
    }

    public void Dispose()
    {
        // Unlike Close, this ignores the reader count and leaves the loaded lists in place.
        _session.Changed -= OnSessionChanged;
        Watch(true);
        _search?.Cancel();
        _search?.Dispose();
        ForgetTypists();
    }

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        if (_session.Archive is not { } store) return;
        var load = ++_loads;
        // The revision is recorded before the awaits, so a session change that arrives in the
        // meantime counts as newer and triggers another reload.
        _revision = _session.Revision;
        IReadOnlyList<Dialogue> dialogues = await store.DialoguesAsync(cancellationToken);
        // Names are looked up only for the addresses mentioned in the latest message of each group
        // dialogue.
        Func<Address, string> names = await _session.NamesAsync(dialogues.Where(dialogue => dialogue.Group is not null
            && dialogue.Latest is not null).SelectMany(dialogue => _session.Mentioned(dialogue.Latest!)), cancellationToken);
        var now = _clock.GetUtcNow();
        if (load != _loads) return;
        Dialogues = dialogues;
        _read = dialogues.Select(dialogue => ChatLines.Of(
            dialogue, now, _session.Address, names, _session.FiltersObjectionable)).ToArray();
        Show();
        Changed?.Invoke();
        // A search in progress is run again against the new lines so that Found matches them.
        if (IsSearching) await SearchNowAsync(Query, _search?.Token ?? CancellationToken.None);
    }

    private async Task SearchAfterPauseAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(Pause, _clock, cancellationToken);
            await SearchNowAsync(query, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task SearchNowAsync(string query, CancellationToken cancellationToken)
    {
        if (_session.Archive is not { } store || _read is not { } lines) return;
        var wanted = query.Trim();
        IReadOnlyList<Message> messages = await store.SearchAsync(wanted, MostFound, cancellationToken);
        // Results are dropped if this search was cancelled or the query changed while it was
        // awaiting.
        if (cancellationToken.IsCancellationRequested || query != Query) return;
        var now = _clock.GetUtcNow();
        // Found lists conversations whose title or key matches first, then one line per message
        // hit. A hit whose conversation is not in the list is dropped, and a conversation can
        // appear in both parts.
        IEnumerable<ChatLine> named = lines.Where(line => Matches(line, wanted));
        IEnumerable<ChatLine> written = messages.Select(message => (message, line: lines.FirstOrDefault(line => line.Key == KeyOf(message))))
            .Where(found => found.line is not null)
            .Select(found => ChatLines.Found(found.line!, found.message, wanted, now));
        OnRenderer(() =>
        {
            Found = [.. named.Concat(written)];
            Changed?.Invoke();
        });
    }

    private static bool Matches(ChatLine line, string query)
    {
        // For example, "#12-34" gives "1234", so a line whose key contains 1234 matches. A query
        // made only of '#' and '-' leaves nothing, and then only the title is tested.
        var digits = query.TrimStart('#').Replace("-", string.Empty, StringComparison.Ordinal);
        return line.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || (digits.Length > 0 && line.Key.Contains(digits, StringComparison.OrdinalIgnoreCase));
    }

    private static string KeyOf(Message message) => message.Group is { } id ? id.ToString() : message.Peer.Symbols;

    private void Watch(bool stop = false)
    {
        // Handlers are removed from the old correspondence first, so attaching again never doubles
        // them, and stop leaves none attached.
        if (_watched is not null)
        {
            _watched.Changed -= OnLetter;
            _watched.Typed -= OnTyped;
            _watched.Groups.Typed -= OnGroupTyped;
        }
        _watched = stop ? null : _session.Correspondence;
        if (_watched is null) return;
        _watched.Changed += OnLetter;
        _watched.Typed += OnTyped;
        _watched.Groups.Typed += OnGroupTyped;
    }

    private void OnSessionChanged() => OnRenderer(() =>
    {
        var formerly = _watched;
        Watch();
        if (_session.Stage != Stage.Open)
        {
            Forget();
            Changed?.Invoke();
            return;
        }
        if (_session.Revision != _revision || _watched != formerly) Reload();
    });

    private void Reload() => Background.Forget(LoadAsync(CancellationToken.None), _log, "Reading the conversation list");

    private void Forget()
    {
        // Raising the counter makes any load still in flight discard its result.
        _loads++;
        _revision = -1;
        _search?.Cancel();
        _search?.Dispose();
        _search = null;
        ForgetTypists();
        _read = null;
        Lines = null;
        Dialogues = [];
        Found = null;
        Query = string.Empty;
    }

    private Task OnLetter(Message message)
    {
        OnRenderer(() =>
        {
            // An incoming letter from the address shown typing ends that hint at once; the list is
            // reloaded for every letter.
            if (message.Direction == Direction.Incoming
                && _typists.TryGetValue(KeyOf(message), out Typist? sender) && sender.Address == message.Peer)
                StopTyping(KeyOf(message), sender.Hint);
            Reload();
        });
        return Task.CompletedTask;
    }

    private Task OnTyped(Address sender)
    {
        OnRenderer(() => ShowTyping(sender.Symbols, sender));
        return Task.CompletedTask;
    }

    private Task OnGroupTyped(Guid group, Address member)
    {
        OnRenderer(() => ShowTyping(group.ToString(), member));
        return Task.CompletedTask;
    }

    private void ShowTyping(string key, Address typist)
    {
        if (!_session.ShowsTyping || _read is null) return;
        // A new hint replaces the old one and disposes its timer. The new timer fires once, after
        // Conversation.TypingLasts, because its period is infinite.
        if (_typists.Remove(key, out Typist? last)) last.Until.Dispose();
        var hint = ++_hints;
        ITimer until = _clock.CreateTimer(_ => OnRenderer(() => StopTyping(key, hint)), null, Conversation.TypingLasts, Timeout.InfiniteTimeSpan);
        _typists[key] = new Typist(typist, until, hint);
        Show();
        Changed?.Invoke();
    }

    private void StopTyping(string key, int hint)
    {
        // The hint check keeps an old timer from removing a newer hint: when hint 5 has been
        // replaced by hint 6, the timer for 5 does nothing.
        if (!_typists.TryGetValue(key, out Typist? typist) || typist.Hint != hint) return;
        _typists.Remove(key);
        typist.Until.Dispose();
        Show();
        Changed?.Invoke();
    }

    private void ForgetTypists()
    {
        foreach (var typist in _typists.Values)
            typist.Until.Dispose();
        _typists.Clear();
    }

    /// <summary>
    /// With no typists, Lines is the same list as _read; otherwise it is a new array carrying the
    /// typing lines.
    /// </summary>
    private void Show() => Lines = _read is null || _typists.Count <= 0
        ? _read
        : [.. _read.Select(Shown)];

    private ChatLine Shown(ChatLine line)
    {
        if (!_typists.TryGetValue(line.Key, out Typist? typist)) return line;
        var name = line.IsGroup ? NameOf(typist.Address) : null;
        return ChatLines.Typing(line, name);
    }

    /// <summary>
    /// Falls back to the member's Short form when no dialogue has that member as its contact.
    /// </summary>
    private string NameOf(Address member) => Dialogues.FirstOrDefault(dialogue => dialogue.Contact?.Address == member)?.Title
        ?? member.Short;

    private void OnRenderer(Action act)
    {
        // Runs inline when no context was captured or the call is already on that context;
        // otherwise the action is posted and runs later.
        if (_renderer is null || SynchronizationContext.Current == _renderer) act();
        else _renderer.Post(_ => act(), null);
    }
}
