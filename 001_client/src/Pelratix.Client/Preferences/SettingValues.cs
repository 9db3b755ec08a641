using System.Globalization;
using Pelratix.Storage;

namespace Pelratix.Client.Preferences;

/// <summary>Typed reads and writes of the <see cref="ISettings"/> values, one place only.</summary>
internal static class SettingValues
{
    /// <summary>
    /// A flag as a setting holds it, or the fallback when nothing valid is there.
    /// </summary>
    public static bool Flag(this ISettings settings, string key, bool fallback) =>
        bool.TryParse(settings.Get(key), out var value) ? value : fallback;

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>.</summary>
    public static void SetFlag(this ISettings settings, string key, bool value) =>
        settings.Set(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// A count as a setting holds it, <see langword="0"/> when nothing valid is
    /// there.
    /// </summary>
    public static int Count(this ISettings settings, string key) =>
        int.TryParse(settings.Get(key), CultureInfo.InvariantCulture, out var count) ? count : 0;

    /// <summary>Stores <paramref name="count"/> under <paramref name="key"/>, as <see cref="Count"/> reads it.</summary>
    public static void SetCount(this ISettings settings, string key, int count) =>
        settings.Set(key, count.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// A span as a setting holds it, in whole seconds, or <see langword="null"/>
    /// where none valid is there.
    /// </summary>
    public static TimeSpan? Span(this ISettings settings, string key) =>
        long.TryParse(settings.Get(key), CultureInfo.InvariantCulture, out var seconds)
            && seconds >= 0 && seconds <= TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerSecond
            ? TimeSpan.FromSeconds(seconds) : null;

    /// <summary>Stores <paramref name="span"/> under <paramref name="key"/>, as <see cref="Span"/> reads it.</summary>
    public static void SetSpan(this ISettings settings, string key, TimeSpan span) =>
        settings.Set(key, ((long)span.TotalSeconds).ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// A moment as a setting holds it, in Unix milliseconds, or
    /// <see langword="null"/> if there is not one.
    /// </summary>
    public static DateTimeOffset? Moment(this ISettings settings, string key) =>
        long.TryParse(settings.Get(key), CultureInfo.InvariantCulture, out var milliseconds)
            && milliseconds >= DateTimeOffset.MinValue.ToUnixTimeMilliseconds()
            && milliseconds <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
            ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
            : null;

    /// <summary>
    /// Stores <paramref name="moment"/> under <paramref name="key"/>, as
    /// <see cref="Moment"/> reads it.
    /// </summary>
    public static void SetMoment(this ISettings settings, string key, DateTimeOffset moment) =>
        settings.Set(key, moment.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
}
