using System.Linq;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.UI.Glass;
using Pelratix.UI.Platform.Media;
using Pelratix.UI.Words;
using Pelratix.UI.Design;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Chat;

/// <summary>
/// A run of letters by one person: a moon beside it, the name on the first, a bubble around
/// each body, receipts underneath.
/// </summary>
public partial class MessageRun : ComponentBase
{
    /// <summary>The tail at the bubble's end.</summary>
    internal const string TailRight = "M4.92 0C4.92 5.74 7.38 9.02 11.48 11.48C6.56 11.48 2.46 9.02 0 4.92L4.92 0Z";

    internal const string TailLeft = "M6.56 0C6.56 5.74 4.1 9.02 0 11.48C4.92 11.48 9.02 9.02 11.48 4.92L6.56 0Z";

    private (Guid, Delivery, bool, int, bool, DateTimeOffset?, double?)[] _drawn = [];
    private Guid? _drawnMark;
    private Guid? _drawnOpened;
    private (string? Name, string? Seed, string Around) _drawnAround;
    private readonly Dictionary<Guid, ElementReference> _buttons = [];

    [Parameter, EditorRequired] public required Block.Run Run { get; set; }

    /// <summary>The name to show above the run, when there is one.</summary>
    [Parameter] public string? Author { get; set; }

    /// <summary>
    /// The address that gives the name its moon - present exactly when <see cref="Author"/>
    /// is.
    /// </summary>
    [Parameter] public string? AuthorSeed { get; set; }

    /// <summary>What a reply shows above it.</summary>
    [Parameter] public Func<Guid, (string To, string Body)?>? Quote { get; set; }

    /// <summary>The letter the search turned up, marked for as long as it shows.</summary>
    [Parameter] public Guid? Marked { get; set; }

    /// <summary>Whether a letter has just arrived, so it slides in.</summary>
    [Parameter] public Func<Message, bool>? IsNew { get; set; }

    /// <summary>
    /// Whether the run shows its bubbles only - no author, menu, reactions or receipts.
    /// </summary>
    [Parameter] public bool IsBare { get; set; }

    /// <summary>The person's own address - what the reactions are measured against.</summary>
    [Parameter] public Address? Self { get; set; }

    [Parameter] public EventCallback<(Message Message, string Emoji)> OnReact { get; set; }

    [Parameter] public EventCallback<Message> OnPhoto { get; set; }

    [Parameter] public EventCallback<Message> OnFile { get; set; }

    [Parameter] public EventCallback<Message> OnPlay { get; set; }

    [Parameter] public EventCallback<Message> OnRetry { get; set; }

    /// <summary>How far a file is through leaving.</summary>
    [Parameter] public Func<Message, double?>? Gone { get; set; }

    [Parameter] public Func<Message, bool>? CanStop { get; set; }

    [Parameter] public EventCallback<Message> OnStop { get; set; }

    /// <summary>Whether a letter is hidden from this person.</summary>
    [Parameter] public Func<Message, bool>? IsHidden { get; set; }

    [Parameter] public EventCallback<Message> OnReveal { get; set; }

    [Parameter] public EventCallback<(Message Message, MenuOpening)> OnMenu { get; set; }

    [Parameter] public Guid? Opened { get; set; }

    /// <summary>Whether the message a letter here replies to is this person's own.</summary>
    [Parameter] public Func<Guid, bool>? IsQuoteMine { get; set; }

    [Parameter] public EventCallback<Guid> OnQuote { get; set; }

    private bool IsOutgoing => Run.Messages[0].Direction == Direction.Outgoing;

    private Message Last => Run.Messages[^1];

    protected override void OnInitialized() => Remember();

    protected override bool ShouldRender() => Remember();

    private bool Remember()
    {
        var drawn = Run.Messages
            .Select(message => (message.Id, message.Delivery, message.IsPlayed, message.Reached, Hidden: IsHidden?.Invoke(message) ?? false, (message.Letter as Note)?.EditedAt, Gone?.Invoke(message)))
            .ToArray();
        var replies = string.Join('\u001f', Run.Messages.Select(message => (message.Letter as Note)?.ReplyTo is { } replyTo ? Quote?.Invoke(replyTo)?.Body : null));
        var reactions = string.Join('\u001f', Run.Messages.Select(message => string.Concat(message.Reactions.Select(reaction => reaction.From.Symbols + reaction.Emoji))));
        var around = (Author, AuthorSeed, replies + '\u001e' + reactions);
        if (drawn.SequenceEqual(_drawn) && Marked == _drawnMark && Opened == _drawnOpened && around == _drawnAround)
        {
            return false;
        }

        _drawn = drawn;
        _drawnMark = Marked;
        _drawnOpened = Opened;
        _drawnAround = around;
        return true;
    }

    private static bool IsPhoto(Message message) => Photos.IsPhoto(message.Letter);

    private static bool IsPicture(Message message) => IsPhoto(message) || Photos.IsVideo(message.Letter);

    private static string LabelOf(Reacted reacted) => reacted.IsMine
        ? $"{reacted.Emoji} {reacted.Count}, {Messages.Dialogue.ReactionYours}"
        : $"{reacted.Emoji} {reacted.Count}";

    private string BubbleClasses(Message message, bool isTail)
    {
        var color = message.Letter is VideoNote or Sticker
            ? "bg-transparent"
            : IsOutgoing ? "bg-bubble-out text-on-accent" : "bg-bubble-in text-label";
        var padding = message.Letter switch
        {
            VideoNote or Sticker => "p-0",
            Attachment when IsPicture(message) => "p-1.5",
            Attachment => "py-1.5 pr-2.5 pl-1.5",
            VoiceNote => "pt-2 pr-3 pb-[9px] pl-2 beside:pt-1.5 beside:pr-2.5 beside:pb-[7px] beside:pl-1.5",
            _ => "px-3 py-[7px] beside:px-2.5 beside:py-1.5"
        };
        var tail = isTail ? " has-tail" : string.Empty;
        var marked = message.Id == Marked ? " outline-2 outline-offset-[3px] outline-solid outline-accent" : string.Empty;
        var arrived = IsNew?.Invoke(message) == true ? IsOutgoing ? " arrive-from-end" : " arrive-from-start" : string.Empty;
        var opened = message.Id == Opened ? " phone:z-50 phone:shadow-[0_8px_24px_rgb(0_0_0/0.12)]" : string.Empty;
        return $"relative w-fit min-w-0 max-w-[min(280px,78%)] rounded-[18px] text-message beside:rounded-[15px] [overflow-wrap:anywhere] [-webkit-touch-callout:none] {color} {padding}{tail}{marked}{arrived}{opened}";
    }
}
