using Pelratix.UI.Design;
using Pelratix.UI.Glass;

namespace Pelratix.UI.Chats;

/// <summary>How a list line's gist is drawn on a <see cref="Glass.ChatRow"/>: its glyph as an icon shape, its tone as the row's.</summary>
public static class PreviewShapes
{
    /// <summary>The glyph's SVG elements, or <c>null</c> for a gist without one.</summary>
    public static string? Of(Glyph? glyph) => glyph is { } shown ? Glyphs.Markup[shown] : null;

    /// <summary>The row's tone: typing is live, a missed call or an alarm is called out, the rest reads plainly.</summary>
    public static RowTone ToneOf(PreviewTone tone) => tone switch
    {
        PreviewTone.Typing => RowTone.Live,
        PreviewTone.Missed or PreviewTone.Alarm => RowTone.Alarm,
        _ => RowTone.Default,
    };
}
