using Pelratix.Client.Filtering;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;

namespace Pelratix.UI.Words;

/// <summary>What a letter reads as in a line of text: a list row's preview, a notice in the thread, a notification.</summary>
public static class LetterText
{
    /// <summary>How a call ended, like "Call declined"; a call with no ending known simply ended.</summary>
    public static string Ending(CallEnding? ending) => ending switch
    {
        CallEnding.Declined => Messages.Calls.Declined,
        CallEnding.Busy => Messages.Calls.Busy,
        CallEnding.Missed => Messages.Calls.Missed,
        CallEnding.Unanswered => Messages.Calls.Unanswered,
        CallEnding.Failed => Messages.Calls.Failed,
        CallEnding.Elsewhere => Messages.Calls.Elsewhere,
        _ => Messages.Calls.Ended,
    };

    /// <summary>A change to a group in words, like "Anna added you"; <paramref name="self" /> is told in the first or second person.</summary>
    public static string Notice(GroupNotice notice, Address self, Func<Address, string> name)
    {
        bool hasActor = Address.TryParse(notice.Actor, out var actor), hasSubject = Address.TryParse(notice.Subject ?? string.Empty, out var subject);
        bool isActor = hasActor && actor == self, isSubject = hasSubject && subject == self;
        string who = isActor ? Messages.Groups.YouSubject : hasActor ? name(actor) : notice.Actor;
        string whom = notice.Kind switch
        {
            GroupChange.LifetimeChanged => notice.Lifetime is { } lifetime ? Times.Lifetime(lifetime) : string.Empty,
            GroupChange.Created or GroupChange.Renamed => notice.Subject ?? string.Empty,
            _ => hasSubject ? name(subject) : notice.Subject ?? string.Empty,
        };

        string pattern = notice.Kind switch
        {
            GroupChange.Created => isActor ? Messages.Groups.CreatedByYou : Messages.Groups.Created,
            GroupChange.Added => isActor ? Messages.Groups.AddedByYou : isSubject ? Messages.Groups.AddedYou : Messages.Groups.Added,
            GroupChange.Removed => isActor ? Messages.Groups.RemovedByYou : isSubject ? Messages.Groups.RemovedYou : Messages.Groups.Removed,
            GroupChange.Left => isActor ? Messages.Groups.LeftYou : Messages.Groups.Left,
            GroupChange.Promoted => isSubject ? Messages.Groups.PromotedYou : Messages.Groups.Promoted,
            GroupChange.Renamed => isActor ? Messages.Groups.RenamedByYou : Messages.Groups.Renamed,
            _ when notice.Lifetime is not null => isActor ? Messages.Groups.LifetimeSetByYou : Messages.Groups.LifetimeSet,
            _ => isActor ? Messages.Groups.LifetimeClearedByYou : Messages.Groups.LifetimeCleared,
        };
        return Messages.Format(pattern, who, whom);
    }

    /// <summary>The words a letter was typed with, for copying; empty for a letter that has none.</summary>
    public static string Typed(Letter letter) => letter is Note note ? note.Body : string.Empty;

    /// <summary>A letter in one plain line: a note's words without their marks, or a label for any other letter.</summary>
    public static string Preview(Message message) => message.Letter switch
    {
        Note note => Marks.Plain(note.Body),
        Attachment { MediaType: var type } when type.StartsWith("image/", StringComparison.OrdinalIgnoreCase) => Messages.Chats.Photo,
        Attachment { MediaType: var type } when type.StartsWith("video/", StringComparison.OrdinalIgnoreCase) => Messages.Chats.Video,
        Attachment file => file.Name,
        VoiceNote => Messages.Chats.Voice,
        VideoNote => Messages.Chats.VideoNote,
        Sticker sticker => $"{Messages.Chats.Sticker} {sticker.Emoji}".TrimEnd(),
        CallRecord { Ending: CallEnding.Missed } => Messages.Chats.Missed,
        CallRecord call when call.Duration > TimeSpan.Zero =>
            (call.HasVideo ? Messages.Chats.VideoCall : Messages.Chats.Call) + " · " + Times.Length(call.Duration),
        CallRecord call => Ending(call.Ending),
        LifetimeChange { Lifetime: { } lifetime } => $"{Messages.Chats.LifetimeOn} {Messages.Protection.After} {Times.Lifetime(lifetime)}",
        LifetimeChange => Messages.Chats.LifetimeOff,
        GroupNotice notice => Notice(notice, default, address => address.Short),
        ChainNotice { Trouble: ChainTrouble.Missing } => Messages.Dialogue.ChainMissing,
        ChainNotice => Messages.Dialogue.ChainBroken,
        DeviceNotice { Change: DeviceChange.Unlinked } => Messages.Devices.NoticeUnlinked,
        DeviceNotice => Messages.Devices.NoticeLinked,
        Withdrawn => Messages.Dialogue.Deleted,
        _ => string.Empty,
    };

    /// <summary>A conversation's latest letter as its row previews it: hidden when filtered, with "You: " before one's own words.</summary>
    public static string Preview(Message? message, bool isFiltering) =>
        message is null ? Messages.Chats.NoMessages
        : Objectionable.Hides(message, isFiltering) ? Messages.Filter.Hidden
        : message.Direction == Direction.Outgoing && IsSaid(message.Letter) ? Messages.Chats.YouPrefix + Preview(message)
        : Preview(message);

    /// <summary>A group's latest letter as its row previews it: a change to the group in words, anything said led by who said it.</summary>
    public static string Preview(Message? message, Address self, Func<Address, string> name, bool isFiltering) => message switch
    {
        null => Messages.Chats.NoMessages,
        { Letter: GroupNotice notice } => Notice(notice, self, name),
        _ when !IsSaid(message.Letter) => Preview(message),
        { Direction: Direction.Outgoing } => Preview(message, isFiltering),
        _ => $"{name(message.Peer)}: {Preview(message, isFiltering)}",
    };

    /// <summary>Whether a letter is something someone said, rather than a call or a notice.</summary>
    private static bool IsSaid(Letter letter) => letter is Note or Attachment or VoiceNote or VideoNote or Sticker;
}
