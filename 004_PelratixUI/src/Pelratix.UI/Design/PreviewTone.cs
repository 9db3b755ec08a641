namespace Pelratix.UI.Design;

/// <summary>How a conversation's gist reads in the list.</summary>
public enum PreviewTone
{
    /// <summary>Nothing waiting: the plain gist.</summary>
    Seen,

    /// <summary>The conversation holds entries not yet seen.</summary>
    Unread,

    /// <summary>The latest entry is the counterpart's and none of one's own followed it.</summary>
    Unseen,

    /// <summary>Someone is typing.</summary>
    Typing,

    /// <summary>A missed call.</summary>
    Missed,

    /// <summary>Something set off as alarming: a broken chain, a message that failed.</summary>
    Alarm,
}
