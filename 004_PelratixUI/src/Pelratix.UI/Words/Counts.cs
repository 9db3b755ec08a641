namespace Pelratix.UI.Words;

/// <summary>A number with the word form that agrees with it.</summary>
public static class Counts
{
    /// <summary>
    /// <paramref name="n" /> in the form that fits it: <paramref name="one" /> for one, <paramref name="few" /> for 2–4 (22–24, …),
    /// <paramref name="many" /> otherwise. East Slavic languages also take the "one" form for 21, 31, …. Each form is a pattern with {0}.
    /// </summary>
    public static string Of(int n, string one, string few, string many)
    {
        int last = Math.Abs(n) % 10, lastTwo = Math.Abs(n) % 100;
        bool isSlavic = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName is "ru" or "uk" or "be";
        string form = n == 1 || isSlavic && last == 1 && lastTwo != 11 ? one
            : last is >= 2 and <= 4 && lastTwo is < 12 or > 14 ? few
            : many;
        return Messages.Format(form, n);
    }
}
