using System.Globalization;

namespace Pelratix.UI.Words;

/// <summary>Moments and spans of time in words: a time of day, a date, a running length, a lifetime.</summary>
public static class Times
{
    /// <summary>The local time of day, like "21:15".</summary>
    public static string Clock(DateTimeOffset at) => at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);

    /// <summary>A recorded or played length as minutes and seconds, like "1:05".</summary>
    public static string Clock(TimeSpan length)
    {
        var whole = length < TimeSpan.Zero ? TimeSpan.Zero : length;
        return $"{(int)whole.TotalMinutes}:{whole.Seconds:00}";
    }

    /// <summary>The local date of a moment, like "3 Mar"; the year is added when it is not this one.</summary>
    public static string Day(DateTimeOffset at) => Day(at.ToLocalTime().DateTime);

    /// <summary>A date, like "3 Mar"; the year is added when it is not this one.</summary>
    public static string Day(DateTime day) =>
        day.ToString(day.Year == DateTime.Now.Year ? Messages.Dates.ShortDay : Messages.Dates.ShortDay + " yyyy", CultureInfo.CurrentCulture);

    /// <summary>How long a call has run or a wait lasts, like "4:07" or "1:02:07".</summary>
    public static string Duration(TimeSpan span)
    {
        var whole = span < TimeSpan.Zero ? TimeSpan.Zero : span;
        return whole.TotalHours >= 1 ? $"{(int)whole.TotalHours}:{whole.Minutes:00}:{whole.Seconds:00}" : Clock(whole);
    }

    /// <summary>How long a call ran, in words, like "45 s", "12 min" or "1 h 5 min".</summary>
    public static string Length(TimeSpan span) => span.TotalMinutes < 1
        ? $"{Math.Max(0, span.Seconds)} {Messages.Settings.Seconds}"
        : span.TotalHours < 1
            ? $"{span.Minutes} {Messages.Settings.Minutes}"
            : $"{(int)span.TotalHours} {Messages.Settings.Hours} {span.Minutes} {Messages.Settings.Minutes}";

    /// <summary>How long messages live or a wait is set to, like "1 hour", "7 days" or "15 min".</summary>
    public static string Lifetime(TimeSpan span) => span switch
    {
        _ when span == TimeSpan.FromHours(1) => Messages.Contact.LifetimeHour,
        _ when span == TimeSpan.FromDays(1) => Messages.Contact.LifetimeDay,
        _ when span == TimeSpan.FromDays(7) => Messages.Contact.LifetimeWeek,
        _ when span.Ticks % TimeSpan.TicksPerDay == 0 => $"{span.TotalDays:0} {Messages.Settings.Days}",
        _ when span.Ticks % TimeSpan.TicksPerHour == 0 => $"{span.TotalHours:0} {Messages.Settings.Hours}",
        _ when span.Ticks % TimeSpan.TicksPerMinute == 0 => $"{span.TotalMinutes:0} {Messages.Settings.Minutes}",
        _ => $"{span.TotalSeconds:0} {Messages.Settings.Seconds}",
    };

    /// <summary>A moment as a list row shows it: the time today, "Yesterday", the weekday within a week, else the date.</summary>
    public static string Short(DateTimeOffset at, DateTimeOffset now)
    {
        var day = at.ToLocalTime().Date;
        var today = now.ToLocalTime().Date;
        if (day == today) return Clock(at);
        if (day == today.AddDays(-1)) return Messages.Common.Yesterday;
        return day > today.AddDays(-7) && day < today
            ? CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(day.DayOfWeek)
            : Day(day);
    }
}
