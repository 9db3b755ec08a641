using Pelratix.Core;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.UI;
using Pelratix.UI.Chat;
using Pelratix.UI.Design;
using Pelratix.UI.Words;

namespace Pelratix.UI.Chats;

/// <summary>The rail rows one conversation is read from: the latest message's own words and glyph and tone, or the draft that outranks them, and what decides which of the two the row calls its preview.</summary>
public static class ChatLines
{
    /// <summary>How far before a hit the ellipsis begins - a couple of words of context, not the whole line.</summary>
    private const int Lead = 24;

    /// <summary>One conversation in the rail's colour grammar: the latest message's preview, glyph and tone, or the draft that outranks them; in a group, the preview names the sender when the caller knows who it is.</summary>
    public static ChatLine Of(Dialogue dialogue, DateTimeOffset now, Address? self, Func<Address, string>? nameOf, bool isFiltering = true)
    {
        Message? latest = dialogue.Latest;

        string? draft = (dialogue.Group?.Draft ?? dialogue.Contact?.Draft) is { } text ? Marks.Plain(text).ReplaceLineEndings(" ") : null;

        return new ChatLine
        {
            // A group's own id, not a member's key taken as the link's basis: those are two different spaces.
            Key = Key(dialogue),
            Route = Route(dialogue),
            Title = dialogue.Title,
            // A hash is the only thing left for a group nobody has named and a contact nobody has saved.
            IsAddress = dialogue.Group is null && string.IsNullOrWhiteSpace(dialogue.Contact?.Name),
            Seeds = dialogue.Group is { } group ? [.. group.Members.Select(member => member.Symbols)] : [dialogue.Contact?.Address.Symbols ?? string.Empty],
            IsGroup = dialogue.Group is not null,
            Preview = draft
                   ?? (latest is null ? Messages.Chats.NoMessages : dialogue.Group is not null && self is { } self_ && nameOf is not null ? LetterText.Preview(latest, self_, nameOf, isFiltering) : LetterText.Preview(latest, isFiltering)),
            PreviewLead = draft is null ? null : Messages.Chats.Draft,
            PreviewGlyph = draft is not null ? null : GlyphOf(latest),
            Tone = draft is not null ? PreviewTone.Seen : ToneOf(dialogue),
            Time = latest is null ? string.Empty : Times.Short(latest.At, now),
            IsUnseen = dialogue.HasUnseen,
            IsMuted = dialogue.Contact?.IsMutedAt(now) is true || dialogue.Group?.IsMutedAt(now) is true,
            IsBlocked = dialogue.Contact?.BlockedAt.HasValue is true,
        };
    }

    /// <summary>A search hit as the rail reads it: the conversation's band, with the message's own words instead of the latest's, the hit's moment where the time goes, and what to mark in the title and the preview.</summary>
    public static ChatLine Found(ChatLine conversation, Message message, string query, DateTimeOffset now)
    {
        string text = message.Letter is Note note ? Marks.Plain(note.Body) : Finding.Text(message.Letter) ?? string.Empty;

        return conversation with
        {
            Preview = message.Direction is Direction.Outgoing ? Messages.Chats.YouPrefix + Around(text, query) : Around(text, query),
            PreviewLead = null,
            PreviewGlyph = message.Letter is Attachment ? Glyph.File : null,
            Tone = PreviewTone.Seen,
            Time = Times.Short(message.At, now),
            IsUnseen = false,
            Found = message.Letter.Id,
            Sought = query,
        };
    }

    /// <summary>The same row, called out as typing: the speaker's name where there is one - a group's member, not the conversation.</summary>
    public static ChatLine Typing(ChatLine conversation, string? member) => conversation with { Preview = member is null ? Messages.Dialogue.Typing : $"{member} {Messages.Dialogue.Typing}", PreviewLead = null, PreviewGlyph = null, Tone = PreviewTone.Typing };

    /// <summary>The row's own key: a group's id, or the contact's address.</summary>
    public static string Key(Dialogue dialogue) => dialogue.Group is { } group ? group.Id.ToString() : dialogue.Contact?.Address.Symbols ?? string.Empty;

    /// <summary>Where the row goes: the group, or the member the conversation is.</summary>
    public static string Route(Dialogue dialogue) => dialogue.Group is { } group ? $"/group/{group.Id}" : "/chat/" + dialogue.Contact?.Address.Symbols;

    /// <summary>A longer text cut down around its first hit, with the ellipsis where the words before were, so the row shows the line that matched rather than where it begins - the hit itself, marked, is placed by the row.</summary>
    public static string Around(string text, string query)
    {
        int hit = text.IndexOf(query.Trim(), StringComparison.CurrentCultureIgnoreCase);
        if (hit <= Lead)
            return text;

        // Cut at a word boundary before the hit, not blindly into the middle of a syllable.
        int space = text.LastIndexOf(' ', hit - 1, Math.Min(hit, Lead));
        int from = space > 0 ? space + 1 : hit - Lead;
        return "…" + text[from..];
    }

    /// <summary>A missed call, a chain break or a message of yours that failed raises the row: those are moments somebody is owed, where an unread message reads as what it always reads as.</summary>
    private static PreviewTone ToneOf(Dialogue dialogue) => dialogue.Latest?.Letter switch
    {
        CallRecord { Ending: CallEnding.Missed } => PreviewTone.Missed,
        ChainNotice => PreviewTone.Alarm,
        // An outgoing message that failed is called out too.
        _ when dialogue.Latest is { Direction: Direction.Outgoing, Delivery: Delivery.Failed } => PreviewTone.Alarm,
        _ => dialogue.HasUnseen ? PreviewTone.Unread : PreviewTone.Seen,
    };

    /// <summary>The label's own typographic identity as a glyph: your own message reads as the delivery it made - a clock while sending, a check once sent, a double check once delivered.</summary>
    private static Glyph? GlyphOf(Message? latest) => latest?.Letter switch
    {
        VoiceNote => Glyph.Mic,
        VideoNote => Glyph.Video,
        Sticker => Glyph.Image,
        // A call that was missed reads as the phone being off, not as a call.
        CallRecord { Ending: CallEnding.Missed } => Glyph.PhoneOff,
        // A video call reads as the camera.
        CallRecord { HasVideo: true } => Glyph.Video,
        CallRecord => Glyph.Phone,
        LifetimeChange => Glyph.MoonWane,
        ChainNotice => Glyph.Alert,
        DeviceNotice => Glyph.Laptop,
        Attachment { MediaType: var media } => media.StartsWith("image/", StringComparison.Ordinal) ? Glyph.Image : Glyph.File,
        GroupNotice notice => NoticeGlyph(notice.Kind),
        _ when latest?.Direction is Direction.Outgoing => latest.Delivery switch
        {
            Delivery.Sending => Glyph.Clock,
            Delivery.Sent => Glyph.Check,
            Delivery.Delivered => Glyph.CheckDouble,
            // A failure has no pending mark any more, and a row that quietly showed none would read as fine.
            Delivery.Failed => Glyph.Alert,
            _ => null,
        },
        _ => null,
    };

    /// <summary>The mark a group notice gets in a row of its own.</summary>
    private static Glyph NoticeGlyph(GroupChange change) => change switch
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
