namespace Pelratix.UI.Chat;

/// <summary>What came of opening a conversation.</summary>
public enum Opening
{
    /// <summary>No such contact or group, or no session to read it from.</summary>
    Missing,

    /// <summary>Another opening started meanwhile and took over.</summary>
    Overtaken,

    /// <summary>The conversation is open.</summary>
    Opened,
}
