/*
 * Decides whether a text contains a listed objectionable word, stem or phrase, and uses that to
 * hide incoming notes while filtering is on. The message text and the word lists both pass through
 * Tokens, so they are compared in the same normalized form. That form is lowercase, without
 * accents, with digits and lookalike letters mapped, with drawn-out letters collapsed and with
 * spelled-out letters joined back. All matching is ordinal on those tokens. The lists are
 * normalized once into static fields.
 */
namespace Pelratix.Client.Filtering;

using System.Globalization;
using System.Text;
using Pelratix.Core.Conversations;
using System.Text.RegularExpressions;

public static partial class Objectionable
{
    /// <summary>
    /// Fold runs each entry through Tokens and drops duplicates, so entries match text in its
    /// normalized form.
    /// </summary>
    private static readonly string[] Stems = Fold(ObjectionableWords.Stems);
    private static readonly HashSet<string> Words = new HashSet<string>(Fold(ObjectionableWords.Words));
    /// <summary>
    /// Each phrase becomes its normalized tokens joined by single spaces and padded with a space at
    /// each end, so it can only match whole tokens.
    /// </summary>
    private static readonly string[] Phrases = ObjectionableWords.Phrases.Select(static phrase => " " + string.Join(' ', Tokens(phrase)) + " ").ToArray();
    private static readonly char[] Separators =
    {
        ' ', '\t', '\n', '\r', '.', ',', '!', '?', ':', ';', '"', '\'', '«', '»',
        '(', ')', '[', ']', '/', '\\', '…', '—', '–',
    };

    public static bool IsIn(string text)
    {
        string[] tokens = Tokens(text);
        // A token counts if it equals a listed word exactly or begins with a listed stem.
        if (tokens.Any(token => Words.Contains(token) || Stems.Any(stem => token.StartsWith(stem, StringComparison.Ordinal))))
        {
            return true;
        }

        // Padding both ends lets a phrase match at the very start or end, e.g. the tokens "go" and
        // "die" become " go die ".
        string joined = " " + string.Join(' ', tokens) + " ";
        return Phrases.Any(phrase => joined.Contains(phrase, StringComparison.Ordinal));
    }

    public static bool Hides(Message? message, bool isFiltering)
    {
        // False for a null message, an outgoing message or a letter that isn't a note; the body is
        // scanned only when filtering is on.
        return isFiltering && message?.Direction == Direction.Incoming && message.Letter is Note note && IsIn(note.Body);
    }

    private static string[] Fold(IEnumerable<string> entries)
    {
        return entries.SelectMany(Tokens).Distinct().ToArray();
    }

    private static string[] Tokens(string text)
    {
        // ñ is swapped for a control character before decomposition and restored after, so its
        // tilde survives mark stripping while other marks go, e.g. "é" becomes "e" and "й" becomes
        // "и".
        string raw = text
            .ToLower(CultureInfo.InvariantCulture)
            .Replace('ё', 'е')
            .Replace("ñ", "\u0001", StringComparison.Ordinal)
            .Normalize(NormalizationForm.FormD);
        var stripped = new StringBuilder(raw.Length);
        foreach (char letter in raw)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(letter) != UnicodeCategory.NonSpacingMark)
            {
                stripped.Append(letter);
            }
        }

        return Spelled(stripped.ToString().Normalize(NormalizationForm.FormC).Replace('\u0001', 'ñ')
            .Split(Separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(Word)
            .Where(word => word.Length > 0)
            .ToArray());
    }

    /// <summary>
    /// Text spelled out one glyph per separated token is joined back into one word;
    /// longer words stay as they are.
    /// </summary>
    private static string[] Spelled(string[] words)
    {
        var joined = new List<string>(words.Length);
        var letters = new StringBuilder();
        foreach (string word in words)
        {
            // For example "f o o bar" gives "foo" and "bar"; a lone single letter stays a
            // one-letter word.
            if (word.Length == 1)
            {
                letters.Append(word);
                continue;
            }

            Flush(joined, letters);
            joined.Add(word);
        }

        Flush(joined, letters);
        return joined.ToArray();
    }

    private static void Flush(List<string> joined, StringBuilder letters)
    {
        if (letters.Length > 0)
        {
            joined.Add(letters.ToString());
        }

        letters.Clear();
    }

    private static string Word(string raw)
    {
        // A token holding no letter is left unmapped, so it loses every character and is dropped
        // later, e.g. "2024".
        bool isCyrillic = raw.Any(letter => letter is >= 'а' and <= 'я');
        bool isWord = raw.Any(char.IsLetter);
        var word = new StringBuilder(raw.Length);
        foreach (char typed in raw)
        {
            char letter = isWord ? Letter(typed, isCyrillic) : typed;
            if (char.IsLetter(letter))
            {
                word.Append(letter);
            }
        }

        // Runs of three or more identical letters collapse to one, e.g. "looool" becomes "lol";
        // doubled letters stay.
        return DrawnOut().Replace(word.ToString(), "$1");
    }

    [GeneratedRegex("(.)\\1{2,}")]
    private static partial Regex DrawnOut();

    /// <summary>
    /// "h3ll0" has no Cyrillic letter, so 3 and 0 become e and o, giving "hello"; in a Cyrillic
    /// token Latin lookalikes become Cyrillic, while 3, 4, 5, 7 and $ stay and are then dropped.
    /// </summary>
    private static char Letter(char typed, bool isCyrillic) => typed switch
    {
        '0' => isCyrillic ? 'о' : 'o',
        '1' => isCyrillic ? 'и' : 'i',
        '3' => isCyrillic ? typed : 'e',
        '4' => isCyrillic ? typed : 'a',
        '5' or '$' => isCyrillic ? typed : 's',
        '7' => isCyrillic ? typed : 't',
        '@' => isCyrillic ? 'а' : 'a',
        'a' => isCyrillic ? 'а' : typed,
        'e' => isCyrillic ? 'е' : typed,
        'o' => isCyrillic ? 'о' : typed,
        'p' => isCyrillic ? 'р' : typed,
        'c' => isCyrillic ? 'с' : typed,
        'x' => isCyrillic ? 'х' : typed,
        'y' => isCyrillic ? 'у' : typed,
        'k' => isCyrillic ? 'к' : typed,
        'm' => isCyrillic ? 'м' : typed,
        't' => isCyrillic ? 'т' : typed,
        'b' => isCyrillic ? 'в' : typed,
        'h' => isCyrillic ? 'н' : typed,
        _ => typed,
    };
}
