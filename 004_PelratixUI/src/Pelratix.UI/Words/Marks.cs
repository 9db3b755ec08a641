namespace Pelratix.UI.Words;

/// <summary>The styles a note's marks lay on its words; they combine.</summary>
[Flags]
public enum MarkStyle
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Struck = 4,
    Code = 8,
    Quote = 16,
}

/// <summary>A stretch of a note's words, without marks, and the style they are shown in.</summary>
public sealed record MarkedRun(string Text, MarkStyle Style);

/// <summary>A stretch of the written text up to <see cref="End" />: either marks themselves, or words in <see cref="Style" />.</summary>
public readonly record struct MarkedPiece(int End, bool IsMark, MarkStyle Style);

/// <summary>
/// The light markup notes are written in: <c>*bold*</c>, <c>_italic_</c>, <c>~struck~</c>, <c>`code`</c>, and a line that begins
/// with <c>&gt; </c> is a quote. A mark opens before a non-space and closes after one, on the same line, not inside a word; inside
/// code nothing else is marked.
/// </summary>
public static class Marks
{
    /// <summary>The inline marks and the styles they stand for.</summary>
    private static readonly IReadOnlyDictionary<char, MarkStyle> Inline = new Dictionary<char, MarkStyle>
    {
        ['*'] = MarkStyle.Bold,
        ['_'] = MarkStyle.Italic,
        ['~'] = MarkStyle.Struck,
        ['`'] = MarkStyle.Code,
    };

    /// <summary>What begins a quoted line.</summary>
    internal const string QuoteMark = "> ";

    /// <summary>The words alone, with every mark taken out.</summary>
    public static string Plain(string text) => string.Concat(Runs(text).Select(run => run.Text));

    /// <summary>The words in their styles, marks left out; a run never runs past the end of a line, whose break it keeps.</summary>
    public static IEnumerable<MarkedRun> Runs(string text)
    {
        int start = 0;
        foreach (var piece in Pieces(text))
        {
            if (!piece.IsMark) yield return new MarkedRun(text[start..piece.End], piece.Style);
            start = piece.End;
        }
    }

    /// <summary>The whole text cut into marks and styled words, in order, each piece ending where the next begins.</summary>
    public static IReadOnlyList<MarkedPiece> Pieces(string text)
    {
        var pieces = new List<MarkedPiece>();
        for (int start = 0; start < text.Length;)
        {
            int end = text.IndexOf('\n', start) is var at and >= 0 ? at + 1 : text.Length;
            var style = MarkStyle.None;
            if (string.CompareOrdinal(text, start, QuoteMark, 0, QuoteMark.Length) == 0)
            {
                style = MarkStyle.Quote;
                Add(pieces, start + QuoteMark.Length, true, style);
                start += QuoteMark.Length;
            }
            int content = text[end - 1] == '\n' ? end - 1 : end;
            Line(text, start, content, style, pieces);
            Add(pieces, end, false, style);
            start = end;
        }
        return pieces;
    }

    /// <summary>Cuts one line's words, between <paramref name="from" /> and <paramref name="to" />, into pieces.</summary>
    private static void Line(string text, int from, int to, MarkStyle style, List<MarkedPiece> pieces)
    {
        for (int at = from; at < to; at++)
        {
            if (!Inline.TryGetValue(text[at], out var mark) || style.HasFlag(mark) || !Opens(text, at, from, to)) continue;
            int close = Close(text, at, to);
            if (close < 0) continue;

            Add(pieces, at, false, style);
            Add(pieces, at + 1, true, style);
            if (mark is MarkStyle.Code) Add(pieces, close, false, style | mark);
            else Line(text, at + 1, close, style | mark, pieces);
            Add(pieces, close, false, style | mark);
            Add(pieces, close + 1, true, style);
            at = close;
        }
        Add(pieces, to, false, style);
    }

    private static bool Opens(string text, int at, int from, int to) =>
        at + 1 < to && !char.IsWhiteSpace(text[at + 1]) && (at == from || !char.IsLetterOrDigit(text[at - 1]));

    /// <summary>Where the mark at <paramref name="at" /> closes before <paramref name="to" />, or -1.</summary>
    private static int Close(string text, int at, int to)
    {
        for (int close = at + 2; close < to; close++)
        {
            if (text[close] == text[at] && !char.IsWhiteSpace(text[close - 1]) && (close + 1 == to || !char.IsLetterOrDigit(text[close + 1])))
                return close;
        }
        return -1;
    }

    /// <summary>Adds the piece up to <paramref name="end" />, unless it would be empty; words follow on words of the same style.</summary>
    private static void Add(List<MarkedPiece> pieces, int end, bool isMark, MarkStyle style)
    {
        var last = pieces.Count == 0 ? default(MarkedPiece?) : pieces[^1];
        if (end <= (last?.End ?? 0)) return;
        if (last is { IsMark: false } words && !isMark && words.Style == style) pieces[^1] = words with { End = end };
        else pieces.Add(new MarkedPiece(end, isMark, style));
    }
}
