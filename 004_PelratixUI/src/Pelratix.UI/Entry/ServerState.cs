namespace Pelratix.UI.Entry;

/// <summary>What checking the typed server found.</summary>
public enum ServerState
{
    Idle,
    Checking,
    Answers,
    Failed,
    Offline,
}
