namespace Pelratix.UI.Chats;

/// <summary>The mutes offered for a conversation; <see cref="Off"/> unmutes.</summary>
public enum MuteChoice
{
    Off,
    Hour,
    EightHours,
    Forever,
}
