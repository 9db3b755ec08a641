namespace Pelratix.UI.Entry;

/// <summary>How a burner's length or what is left of it reads — "59 minutes", "2 hours 14 minutes".</summary>
public static class BurnerTime
{
    /// <summary>Whole minutes, rounded up so it never says zero of a timer that still has a second in it.</summary>
    /// <remarks>From one hour up it says in hours — truncated, because it counts down live and an hour and a half that reads "2 hours" has already run out.</remarks>
    public static string Of(System.TimeSpan left) => left.TotalHours >= 1
        ? $"{(int)left.TotalHours} {Messages.Settings.Hours} {left.Minutes} {Messages.Settings.Minutes}"
        : $"{System.Math.Max(1, (int)System.Math.Ceiling(left.TotalMinutes))} {Messages.Settings.Minutes}";

    /// <summary>How long ("for 8 hours") — what the question asks before it is set, so it states the timer rather than counting it down.</summary>
    public static string Span(System.TimeSpan lifetime) => lifetime.TotalHours == 1
        ? Messages.Temporary.Hour1
        : lifetime.TotalHours == 24 ? Messages.Temporary.Hours24 : Messages.Temporary.Hours8;

    /// <summary>What a temporary session's banner says — the one running clock that is on screen all the time in a burner.</summary>
    public static string Temporary(System.TimeSpan? left) => left is { } remaining
        ? Messages.Format(Messages.Temporary.Banner, Of(remaining))
        : Messages.Temporary.UntilClosed;
}
