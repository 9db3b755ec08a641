using Pelratix.UI.Design;

namespace Pelratix.UI.Chat;

/// <summary>How a notice line between messages is drawn: its glyph as an icon shape, its tone as a text colour.</summary>
public static class LineShapes
{
    /// <summary>The glyph's SVG elements, or <c>null</c> for a line without one.</summary>
    public static string? Of(Glyph? glyph) => glyph is { } shown ? Glyphs.Markup[shown] : null;

    /// <summary>The colour class of a line's tone.</summary>
    public static string ToneOf(LineTone tone) => tone switch
    {
        LineTone.Missed or LineTone.Alarm => "text-danger",
        LineTone.Warn => "text-warning",
        _ => "text-label-secondary",
    };
}
