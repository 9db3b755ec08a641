namespace Pelratix.UI.Words;

/// <summary>A style the composer's formatting bar offers, in the order it shows them.</summary>
public enum Format
{
    Bold,
    Italic,
    Struck,
    Code,
    Quote,
}

/// <summary>One change to a text field: <see cref="Replacement" /> in place of <see cref="From" />..<see cref="To" />, then the selection.</summary>
public sealed record FieldEdit(int From, int To, string Replacement, int SelectionStart, int SelectionEnd);

/// <summary>Formatting a selection in the composer by writing or taking away its marks (see <see cref="Marks" />).</summary>
public static class Formats
{
    /// <summary>Whether the selection from <paramref name="start" /> to <paramref name="end" /> holds anything to format.</summary>
    public static bool CanApply(string text, int start, int end) =>
        start >= 0 && end <= text.Length && start < end && !string.IsNullOrWhiteSpace(text[start..end]);

    /// <summary>
    /// The edit that turns <paramref name="format" /> on for the selection, or off where it is already on. An inline style takes whole words
    /// and marks each line apart; a quote takes whole lines. <see langword="null" /> when there is nothing to format.
    /// </summary>
    public static FieldEdit? Apply(Format format, string text, int start, int end)
    {
        if (!CanApply(text, start, end)) return null;
        if (format is Format.Quote) return Quote(text, start, end);

        char mark = format switch { Format.Bold => '*', Format.Italic => '_', Format.Struck => '~', _ => '`' };
        while (char.IsWhiteSpace(text[start])) start++;
        while (char.IsWhiteSpace(text[end - 1])) end--;
        while (start > 0 && char.IsLetterOrDigit(text[start - 1])) start--;
        while (end < text.Length && char.IsLetterOrDigit(text[end])) end++;

        // Words selected inside their marks lose the marks around them.
        if (start > 0 && end < text.Length && text[start - 1] == mark && text[end] == mark && !text[start..end].Contains('\n'))
            return Edit(start - 1, end + 1, text[start..end]);

        // Each line is marked apart, its spaces and a quote's own mark left outside.
        var lines = text[start..end].Split('\n').Select(line =>
        {
            int lead = line.StartsWith(Marks.QuoteMark, StringComparison.Ordinal) ? Marks.QuoteMark.Length : 0;
            string words = line[lead..].Trim();
            return (Line: line, Words: words, At: words.Length == 0 ? line.Length : line.IndexOf(words, lead, StringComparison.Ordinal));
        }).ToList();
        bool isOn = lines.All(line => line.Words.Length == 0 || line.Words.Length > 2 && line.Words[0] == mark && line.Words[^1] == mark);
        return Edit(start, end, string.Join('\n', lines.Select(line => line.Words.Length == 0 ? line.Line
            : line.Line[..line.At] + (isOn ? line.Words[1..^1] : mark + line.Words + mark) + line.Line[(line.At + line.Words.Length)..])));
    }

    /// <summary>Quotes the lines the selection touches, or unquotes them when every one is quoted already.</summary>
    private static FieldEdit Quote(string text, int start, int end)
    {
        start = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        end = text.IndexOf('\n', end - 1) is var after and >= 0 ? after : text.Length;
        var lines = text[start..end].Split('\n');
        bool isOn = lines.All(line => line.Trim().Length == 0 || line.StartsWith(Marks.QuoteMark, StringComparison.Ordinal));
        return Edit(start, end, string.Join('\n', lines.Select(line =>
            line.Trim().Length == 0 ? line : isOn ? line[Marks.QuoteMark.Length..] : Marks.QuoteMark + line)));
    }

    /// <summary>The edit that puts <paramref name="replacement" /> in place and selects it.</summary>
    private static FieldEdit Edit(int from, int to, string replacement) =>
        new(from, to, replacement, from, from + replacement.Length);
}
