namespace Pelratix.UI.Chat;

/// <summary>How a notice line between messages reads.</summary>
public enum LineTone
{
    Quiet,
    Missed,
    Alarm,
    Warn,
}
