/*
 * Tests the pure text helpers the screens use: Times for dates, clocks and spans, Counts for
 * picking a plural form, Marks for splitting text into styled runs, and Formats for the composer's
 * edits, which come back as a FieldEdit or null. Each test sets its culture first, because these
 * outputs depend on the current culture.
 */
using System.Globalization;
using Pelratix.UI.Words;

namespace Pelratix.Tests.UI;

/// <summary>The wording rules the screens rest on: times, counted words, a note's marks and the composer's formatting.</summary>
public sealed class WordsTests
{
    /// <summary>Sets the test's culture, so that times and numbers read the same on every machine.</summary>
    private static void Culture(string ui = "")
    {
        // The invariant culture fixes date and number formats. The UI culture is set separately,
        // because Counts picks its form by it, as the switch to ru shows.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(ui);
    }

    [Fact]
    public void Short_shows_the_time_today_yesterday_the_weekday_then_the_date()
    {
        Culture();
        // Two hours back gives 10:00, one day back Yesterday, three days back the weekday, and ten
        // days back a full date with its year.
        var now = new DateTimeOffset(new DateTime(2024, 6, 14, 12, 0, 0)); // a Friday, local time

        Assert.Equal("10:00", Times.Short(now.AddHours(-2), now));
        Assert.Equal("Yesterday", Times.Short(now.AddDays(-1), now));
        Assert.Equal("Tue", Times.Short(now.AddDays(-3), now));
        Assert.Equal("4 Jun 2024", Times.Short(now.AddDays(-10), now));
        // A date in the current year leaves out the year.
        Assert.Equal("3 Mar", Times.Day(new DateTime(DateTime.Now.Year, 3, 3)));
    }

    [Fact]
    public void Spans_read_as_clock_length_and_lifetime()
    {
        Culture();
        Assert.Equal("1:05", Times.Clock(TimeSpan.FromSeconds(65)));
        // A negative span is shown as zero, and hours appear only when there are any.
        Assert.Equal("0:00", Times.Duration(TimeSpan.FromSeconds(-5)));
        Assert.Equal("4:07", Times.Duration(new TimeSpan(0, 4, 7)));
        Assert.Equal("1:02:07", Times.Duration(new TimeSpan(1, 2, 7)));

        Assert.Equal("45 s", Times.Length(TimeSpan.FromSeconds(45)));
        Assert.Equal("12 min", Times.Length(new TimeSpan(0, 12, 30)));
        Assert.Equal("1 h 5 min", Times.Length(new TimeSpan(1, 5, 0)));

        // One hour, one day and seven days read in long words; other spans read in short units.
        Assert.Equal(["1 hour", "24 hours", "7 days", "2 d", "3 h", "15 min", "30 s"],
            new[] { TimeSpan.FromHours(1), TimeSpan.FromDays(1), TimeSpan.FromDays(7), TimeSpan.FromDays(2), TimeSpan.FromHours(3),
                TimeSpan.FromMinutes(15), TimeSpan.FromSeconds(30) }.Select(Times.Lifetime));
    }

    [Fact]
    public void Counts_pick_one_few_or_many()
    {
        Culture();
        string Of(int n) => Counts.Of(n, "{0} one", "{0} few", "{0} many");
        // Without a UI language, 1 is one, 3 and 22 are few, and 0, 12, 21 and 112 are many;
        // Russian turns 21 into one.
        Assert.Equal(["0 many", "1 one", "3 few", "12 many", "21 many", "22 few", "112 many"], new[] { 0, 1, 3, 12, 21, 22, 112 }.Select(Of));

        Culture("ru");
        Assert.Equal(["1 one", "11 many", "21 one", "24 few"], new[] { 1, 11, 21, 24 }.Select(Of));
    }

    [Fact]
    public void Marks_style_words_and_leave_the_rest_plain()
    {
        Assert.Equal([new("bold", MarkStyle.Bold), new(" and ", MarkStyle.None), new("it", MarkStyle.Italic), new(" ", MarkStyle.None),
                new("gone", MarkStyle.Struck)],
            Marks.Runs("*bold* and _it_ ~gone~"));
        // Nested marks combine their styles, so b is both bold and italic.
        Assert.Equal([new("a ", MarkStyle.Bold), new("b", MarkStyle.Bold | MarkStyle.Italic)], Marks.Runs("*a _b_*"));
        // Inside backticks, the other marks stay as written.
        Assert.Equal([new MarkedRun("*not bold* _x_", MarkStyle.Code)], Marks.Runs("`*not bold* _x_`"));
        Assert.Equal([new("quoted ", MarkStyle.Quote), new("b", MarkStyle.Quote | MarkStyle.Bold), new("\n", MarkStyle.Quote),
                new("plain", MarkStyle.None)],
            Marks.Runs("> quoted *b*\nplain"));

        // Inside a word, unclosed, or against a space, a mark is just a character.
        foreach (string plain in new[] { "snake_case_name", "2*3*4", "*open", "a * b * c" })
            Assert.Equal([new MarkedRun(plain, MarkStyle.None)], Marks.Runs(plain));

        Assert.Equal("quoted b\nplain", Marks.Plain("> quoted *b*\nplain"));
        Assert.Equal([new(1, true, MarkStyle.None), new(2, false, MarkStyle.Bold), new(3, true, MarkStyle.None)], Marks.Pieces("*b*"));
    }

    [Fact]
    public void Formats_toggle_marks_on_whole_words_and_quote_lines()
    {
        // A selection of 7 to 9 inside "world" widens to the whole word, 6 to 11. The replacement
        // is *world*, selected 6 to 13.
        Assert.Equal(new FieldEdit(6, 11, "*world*", 6, 13), Formats.Apply(Format.Bold, "hello world", 7, 9));
        Assert.Equal(new FieldEdit(6, 13, "world", 6, 11), Formats.Apply(Format.Bold, "hello *world*", 7, 12));
        // Whether the selection sits inside the marks or covers them, bold is taken off again.
        Assert.Equal(new FieldEdit(6, 13, "world", 6, 11), Formats.Apply(Format.Bold, "hello *world*", 6, 13));
        Assert.Equal("> _one_\n_two_", Formats.Apply(Format.Italic, "> one\ntwo", 0, 9)?.Replacement);
        Assert.Equal("~x~", Formats.Apply(Format.Struck, "x", 0, 1)?.Replacement);
        Assert.Equal("`x`", Formats.Apply(Format.Code, "x", 0, 1)?.Replacement);
        // A selection on the space alone touches no word, so no edit is made.
        Assert.Null(Formats.Apply(Format.Bold, "a b", 1, 2));

        // The empty line between the two lines gets no quote mark.
        Assert.Equal(new FieldEdit(0, 8, "> one\n\n> two", 0, 12), Formats.Apply(Format.Quote, "one\n\ntwo", 1, 6));
        // A line that is already quoted loses its quote mark.
        Assert.Equal(new FieldEdit(4, 9, "two", 4, 7), Formats.Apply(Format.Quote, "one\n> two", 6, 7));
    }
}
