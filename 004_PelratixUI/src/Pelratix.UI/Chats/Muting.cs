namespace Pelratix.UI.Chats;

using Pelratix.UI.Words;

// When a conversation is muted.
public static class Muting
{
    // Mute for a choice; none selects unmuting.
    public static DateTimeOffset? Until(
        MuteChoice choice,
        DateTimeOffset now)
        => choice switch
        {
            MuteChoice.Hour => now.AddHours(1),
            MuteChoice.EightHours => now.AddHours(8),
            MuteChoice.Forever => DateTimeOffset.MaxValue,
            _ => null,
        };

    // The choice a mute expiry corresponds to, null when custom.
    public static MuteChoice? Of(DateTimeOffset? until, DateTimeOffset now)
    {
        if (until is not { } date || date <= now)
            return MuteChoice.Off;
        if (date == DateTimeOffset.MaxValue)
            return MuteChoice.Forever;
        return null;
    }

    // How long the mute lasts, like "Muted until 21:15".
    public static string Describe(DateTimeOffset? until, DateTimeOffset now)
    {
        if (until is not { } date || date <= now)
            return Messages.Contact.Off;
        if (date == DateTimeOffset.MaxValue)
            return Messages.Contact.MutedAlways;
        return date.ToLocalTime().Date == now.ToLocalTime().Date
            ? Messages.Format(
                Messages.Contact.MutedUntil,
                Times.Clock(date))
            : Messages.Format(
                Messages.Contact.MutedUntil,
                Times.Day(date));
    }
}
