using System;
using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>A file in the chat, up to 16 MiB.</summary>
public sealed record Attachment(string Name, string MediaType, byte[] Content) : Letter
{
    /// <summary>
    /// 16 × 1024 × 1024 = 16777216 bytes, the 16 MiB limit.
    /// </summary>
    public const int MaxLength = 16777216;
}

/// <summary>A recorded voice note.</summary>
public sealed record VoiceNote(TimeSpan Duration, string MediaType, byte[] Content) : Letter;

/// <summary>A recorded video note.</summary>
public sealed record VideoNote(TimeSpan Duration, string MediaType, byte[] Content) : Letter;

/// <summary>A small image, up to 1 MiB.</summary>
public sealed record Sticker(string Emoji, string MediaType, byte[] Content) : Letter
{
    /// <summary>
    /// 1024 × 1024 = 1048576 bytes, the 1 MiB limit.
    /// </summary>
    public const int MaxLength = 1048576;
}

/// <summary>Sets, or with <c>null</c> lifts, the disappearance deadline of the letters sent after it.</summary>
public sealed record LifetimeChange(TimeSpan? Lifetime) : Letter
{
    /// <summary>
    /// Derived from Lifetime on each read, so it is left out of the JSON form.
    /// </summary>
    [JsonIgnore]
    internal override bool IsSound => IsSoundLifetime(Lifetime);
}

/// <summary>The other end is writing a letter right now. It is not kept once read.</summary>
public sealed record Typing : Letter
{
    [JsonIgnore]
    public override bool IsQuiet => true;

    [JsonIgnore]
    public override bool IsKept => false;
}

/// <summary>Opens, accepts, declines or ends a call.</summary>
public sealed record CallSignal(Guid CallId, CallSignalKind Kind, bool HasVideo, string? Description = null) : Letter
{
    public bool AddsVideo
    {
        get; init;
    }

    [JsonIgnore]
    public override bool IsKept => false;

    [JsonIgnore]
    public override bool IsRinging => Kind is CallSignalKind.Offer or CallSignalKind.Invite;

    /// <summary>
    /// Every kind other than Offer, Decline and End counts as quiet, so an Invite both rings and
    /// stays quiet.
    /// </summary>
    [JsonIgnore]
    public override bool IsQuiet => Kind is not (CallSignalKind.Offer or CallSignalKind.Decline or CallSignalKind.End);
}

/// <summary>How a call ended.</summary>
public sealed record CallRecord(Guid CallId, bool HasVideo, CallEnding Ending, TimeSpan Duration) : Letter;
