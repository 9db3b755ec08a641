using System.Text.Json.Serialization;
using Pelratix.Chat;

namespace Pelratix.Core.Conversations;

/// <summary>
/// Represents a piece of content received by a recipient.
/// </summary>
/// <remarks>
/// Used as <c>app-facing data</c> for sending and receiving messages, sent and received
/// by a package enclosed within a relay cryptodatagram.
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "letter")]
[JsonDerivedType(typeof(Reached), "reached")]
[JsonDerivedType(typeof(Reaction), "reaction")]
[JsonDerivedType(typeof(GroupLeave), "group-leave")]
[JsonDerivedType(typeof(GroupNotice), "group-notice")]
public record Letter
{
    /// <summary>Message identifier.</summary>
    /// <remarks>Sent along to the recipient. Also matched in the local store.</remarks>
    public Guid Id { get; init; }

    /// <summary>Gets ISO 8601 datestamp of post.</summary>
    required public DateTimeOffset WrittenAt { get; init; }

    /// <summary>Gets a value indicating whether the produced letter should
    /// be stored in a local conversation.</summary>
    [JsonIgnore]
    public virtual bool IsKept => true;

    /// <summary>Gets a value indicating whether this letter is ringing.</summary>
    [JsonIgnore]
    public virtual bool IsRinging => false;

    /// <summary>Gets the identifier of the group conversation this letter belongs to, if any.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? Group { get; init; }
}
