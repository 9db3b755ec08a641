namespace Pelratix.Core.Conversations;

using Pelratix.Core;
using Pelratix.Core.Identities;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Everything one correspondent can say to another. A conversation is an ordered list of these.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "letter")]
[JsonDerivedType(typeof(Note), "note")]
[JsonDerivedType(typeof(Attachment), "attachment")]
[JsonDerivedType(typeof(VoiceNote), "voice")]
[JsonDerivedType(typeof(VideoNote), "video-note")]
[JsonDerivedType(typeof(Sticker), "sticker")]
[JsonDerivedType(typeof(LifetimeChange), "lifetime")]
[JsonDerivedType(typeof(Typing), "typing")]
[JsonDerivedType(typeof(CallSignal), "call")]
[JsonDerivedType(typeof(CallRecord), "call-record")]
[JsonDerivedType(typeof(GroupState), "group-state")]
[JsonDerivedType(typeof(GroupLeave), "group-leave")]
[JsonDerivedType(typeof(GroupNotice), "group-notice")]
[JsonDerivedType(typeof(ChainNotice), "chain-notice")]
[JsonDerivedType(typeof(SentCopy), "sent-copy")]
[JsonDerivedType(typeof(DevicesChanged), "devices")]
[JsonDerivedType(typeof(DeviceNotice), "device-notice")]
[JsonDerivedType(typeof(Reached), "reached")]
[JsonDerivedType(typeof(Reaction), "reaction")]
[JsonDerivedType(typeof(Edit), "edit")]
[JsonDerivedType(typeof(Withdrawn), "withdrawn")]
public abstract record Letter
{
    internal static readonly TimeSpan LongestLifetime = TimeSpan.FromDays(1) * 365;

    protected Letter() => this.Id = Guid.CreateVersion7();

    [SetsRequiredMembers]
    protected Letter(Letter original) => (this.Id, this.WrittenAt, this.Group) =
        (original.Id, original.WrittenAt, original.Group);

    public Guid Id { get; init; }

    public required DateTimeOffset WrittenAt { get; init; }

    /// <summary>The group chat this belongs to, if any; left out when unset.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? Group { get; init; }

    /// <summary>Saved in the conversation, or only shown, the once, the moment it arrives.</summary>
    [JsonIgnore]
    public virtual bool IsKept => true;

    /// <summary>Rings a call.</summary>
    [JsonIgnore]
    public virtual bool IsRinging => false;

    /// <summary>Arrives without a sound.</summary>
    [JsonIgnore]
    public virtual bool IsQuiet => false;

    /// <summary>Whether a decoded letter holds together; <see cref="Decode"/> drops those that don't.</summary>
    [JsonIgnore]
    internal virtual bool IsSound => true;

    internal static bool IsSoundLifetime(TimeSpan? lifetime) => lifetime is not { } value || (value > TimeSpan.Zero && value <= LongestLifetime);

    public byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, LetterJson.Default.Letter);

    public static Letter? Decode(ReadOnlySpan<byte> bytes)
    {
        try
        {
            var letter = JsonSerializer.Deserialize(bytes, LetterJson.Default.Letter);
            return letter is not null && letter.IsSound ? letter : null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>
/// Words to one correspondent. <see cref="ReplyTo"/> names the letter being answered.
/// </summary>
public sealed record Note(string Body, Guid? ReplyTo = null) : Letter
{
    /// <summary>Set once it's been changed, so a screen can say so.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? EditedAt { get; init; }
}
