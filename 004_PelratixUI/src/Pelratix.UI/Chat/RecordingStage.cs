namespace Pelratix.UI.Chat;

/// <summary>Where a voice recording stands.</summary>
public enum RecordingStage
{
    Idle,
    Holding,
    Locked,
    Review,
}
