using Pelratix.Core.Conversations;
using Pelratix.UI.Words;

namespace Pelratix.UI.Chat;

/// <summary>A search within one conversation: what was typed, the messages whose words hold it, newest first, and which of them is shown.</summary>
public sealed record Finding(string Query, IReadOnlyList<Guid> Matches, int Current)
{
    /// <summary>The search as it opens, with nothing typed.</summary>
    public static Finding Empty { get; } = new(string.Empty, [], 0);

    /// <summary>Whether anything besides blanks has been typed.</summary>
    public bool IsTyped => !string.IsNullOrWhiteSpace(Query);

    /// <summary>The message of the current match, if there is one.</summary>
    public Guid? Shown => Matches.Count > 0 ? Matches[Current] : null;

    /// <summary>Searches <paramref name="letters"/> (oldest first) for <paramref name="query"/>, ignoring case, keeping <paramref name="shown"/> current when it still matches.</summary>
    public static Finding Of(string query, IReadOnlyList<Message> letters, Guid? shown)
    {
        string sought = query.Trim();
        List<Guid> matches = [];
        for (int i = letters.Count - 1; i >= 0 && sought.Length > 0; i--)
            if (Text(letters[i].Letter) is { } text && text.Contains(sought, StringComparison.CurrentCultureIgnoreCase))
                matches.Add(letters[i].Id);
        return new Finding(query, matches, shown is { } id ? Math.Max(matches.IndexOf(id), 0) : 0);
    }

    /// <summary>The words a search reads in a letter: a note's plain text, a file's name; <c>null</c> where there are none.</summary>
    public static string? Text(Letter letter) => letter switch
    {
        Note note => Marks.Plain(note.Body),
        Attachment file => file.Name,
        _ => null,
    };

    /// <summary>The next newer match, staying at the newest.</summary>
    public Finding Newer() => this with { Current = Math.Max(Current - 1, 0) };

    /// <summary>The next older match, staying at the oldest.</summary>
    public Finding Older() => this with { Current = Math.Max(Math.Min(Current + 1, Matches.Count - 1), 0) };
}
