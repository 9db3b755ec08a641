namespace Pelratix.Client.Media;

/// <summary>What the reader chose on the system's call screen.</summary>
public enum SystemCallChoice
{
    /// <summary>
    /// Arrives through ISystemCalls.Chosen when the reader acts on the system's screen.
    /// </summary>
    Answered,
    Ended
}
