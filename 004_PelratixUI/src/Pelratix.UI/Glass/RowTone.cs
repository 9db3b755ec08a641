namespace Pelratix.UI.Glass;

/// <summary>The colour of a <see cref="ChatRow"/>'s glyph and preview.</summary>
public enum RowTone
{
    Default,
    Live,
    Alarm,
}
