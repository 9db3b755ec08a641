using Pelratix.UI.Design;
using Pelratix.UI.Words;
using Pelratix.Core.Conversations;

namespace Pelratix.UI.Chat;

/// <summary>
/// One line of the timeline once it has been arranged: a day marker, a bubble run or an aligned line — a call, a notice, anything that
/// breaks a run. Kept as data so the decision stays one function: the pane knows how to paint a run, never how to find one. These records
/// are view-state, not stored.
/// </summary>
public abstract record Block
{
    public abstract string Key { get; }

    /// <summary>Messages in a row from one person in one direction, each close in time to the one before it (web `bubbleRuns`).</summary>
    public sealed record Run(IReadOnlyList<Message> Messages) : Block
    {
        public override string Key => Messages[0].Id.ToString();
    }

    /// <summary>A day marker, a notice, a call, or a failure — anything aligned and quiet across the middle instead of carried on a bubble.
    /// <c>Link</c> is the text of the action the line offers, <c>Route</c> where that action goes.</summary>
    public sealed record Line(string Text, Glyph? Glyph, LineTone Tone, string? Time, string? Link, string? Route, string Id) : Block
    {
        public override string Key => Id;

        /// <summary>Whether the line tells of a change to how long the conversation's messages are kept.</summary>
        public bool IsLifetime { get; init; }
    }

    /// <summary>
    /// The pane's timeline, arranged (web Message.tsx <c>timeline</c> + <c>bubbleRuns</c>): a localized day marker leads each day, messages
    /// from one person in one direction that follow within <paramref name="gap" /> share a run, and a notice, a call, or a failure breaks
    /// the run around it.
    /// </summary>
    public static IReadOnlyList<Block> Arrange(IReadOnlyList<Message> messages, DateTimeOffset now, TimeSpan gap,
        Func<GroupNotice, string> notice, string verifyRoute)
    {
        var blocks = new List<Block>();
        var run = new List<Message>();

        DateTime? day = null;

        foreach (var message in messages)
        {
            var local = message.At.ToLocalTime().Date;

            if (day != local) { Close(); blocks.Add(new Line(DayName(local, now), null, LineTone.Quiet, Times.Clock(message.At), null, null, $"day-{local:yyyyMMdd}")); day = local; }

            var line = LineOf(message, notice, verifyRoute);

            if (line is not null)
            {
                Close();
                blocks.Add(line);
                continue;
            }

            if (run.Count > 0 && (run[^1].Direction != message.Direction || run[^1].Peer != message.Peer || message.At - run[^1].At > gap))
                Close();

            run.Add(message);
        }

        Close();

        return blocks;

        void Close()
        {
            if (run.Count == 0) return;

            blocks.Add(new Run([.. run]));
            run.Clear();
        }
    }

    /// <summary>
    /// The name of the day a message falls under: Today, Yesterday, then the date. Today is taken from <paramref name="now" /> in local time.
    /// </summary>
    private static string DayName(DateTime day, DateTimeOffset now)
    {
        var today = now.ToLocalTime().Date;

        if (day == today) return Messages.Common.Today;
        if (day == today.AddDays(-1)) return Messages.Common.YesterdayCapital;

        return Times.Day(day);
    }

    /// <summary>The line a letter is on its own, or nothing when it is a bubble (web Message.tsx <c>lineOf</c>). Its <c>Id</c> keys the
    /// timeline's keyed markup.</summary>
    private static Line? LineOf(Message message, Func<GroupNotice, string> notice, string verifyRoute)
    {
        var id = message.Id.ToString();
        var at = Times.Clock(message.At);

        switch (message.Letter)
        {
            // A missed call reads as missed; a call that ran says how long it ran; any other says how it ended.
            case CallRecord call when call.Ending is CallEnding.Missed:
                return new Line(Messages.Chats.Missed, Glyph.PhoneOff, LineTone.Missed, at, null, null, id);

            case CallRecord call when call.Duration > TimeSpan.Zero:
                return new Line((call.HasVideo ? Messages.Chats.VideoCall : Messages.Chats.Call) + " · " + Times.Length(call.Duration),
                    call.HasVideo ? Glyph.Video : Glyph.Phone, LineTone.Quiet, at, null, null, id);

            case CallRecord call:
                return new Line(LetterText.Ending(call.Ending), call.HasVideo ? Glyph.Video : Glyph.Phone, LineTone.Quiet, at, null, null, id);

            case LifetimeChange:
                return new Line(LetterText.Preview(message), Glyph.MoonWane, LineTone.Quiet, null, null, null, id) { IsLifetime = true };

            case GroupNotice group:
                return new Line(notice(group), GlyphOf(group.Kind), LineTone.Quiet, null, null, null, id);

            case ChainNotice:
                return new Line(LetterText.Preview(message), Glyph.Alert, LineTone.Alarm, null, null, null, id);

            // This device change warns and offers the way to the screen that verifies again.
            case DeviceNotice { Change: DeviceChange.Linked }:
                return new Line(LetterText.Preview(message), Glyph.Laptop, LineTone.Warn, null, Messages.Dialogue.VerifyAgain, verifyRoute, id);

            case DeviceNotice:
                return new Line(LetterText.Preview(message), Glyph.Laptop, LineTone.Quiet, null, null, null, id);

            default:
                return null;
        }
    }

    /// <summary>The glyph a group notice is shown with (web Message.tsx <c>groupNoticeGlyph</c>): forming Users, adding UserPlus, removing
    /// UserMinus, leaving LogOut, handing over Crown, renaming Edit.</summary>
    private static Glyph GlyphOf(GroupChange change) => change switch
    {
        GroupChange.Created => Glyph.Users,
        GroupChange.Added => Glyph.UserPlus,
        GroupChange.Removed => Glyph.UserMinus,
        GroupChange.Left => Glyph.LogOut,
        GroupChange.Promoted => Glyph.Crown,
        GroupChange.Renamed => Glyph.Edit,
        _ => Glyph.MoonWane,
    };
}
