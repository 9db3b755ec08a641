/*
 * Gives Icon static SVG markup strings by name. Most of them read Glyphs.Markup by Glyph on each
 * access, and a few are written inline as constants.
 */
using Pelratix.UI.Design;

namespace Pelratix.UI.Glass;

/// <summary>The shapes screens pass to an <see cref="Icon"/> by name.</summary>
public partial class Icon
{
    public static string X => Glyphs.Markup[Glyph.X];
    /// <summary>
    /// An alias that returns the same markup as X.
    /// </summary>
    public static string Cross => Glyphs.Markup[Glyph.X];
    public static string Check => Glyphs.Markup[Glyph.Check];
    public static string Phone => Glyphs.Markup[Glyph.Phone];
    public static string Video => Glyphs.Markup[Glyph.Video];
    public static string Search => Glyphs.Markup[Glyph.Search];
    public static string ChevronRight => Glyphs.Markup[Glyph.ChevronRight];
    /// <summary>
    /// QrCode is the name screens use for Glyph.Qr.
    /// </summary>
    public static string QrCode => Glyphs.Markup[Glyph.Qr];
    public static string File => Glyphs.Markup[Glyph.File];
    public static string Alert => Glyphs.Markup[Glyph.Alert];
    /// <summary>
    /// These constants are fixed at compile time and need no lookup in Glyphs.Markup, unlike the
    /// properties above.
    /// </summary>
    public const string Info = "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M12 16v-4\" /> <path d=\"M12 8h.01\" />";
    public const string ShieldCheck = "<path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10\" /> <path d=\"m9 12 2 2 4-4\" />";
    public const string ChevronsUpDown = "<path d=\"m7 15 5 5 5-5\" /> <path d=\"m7 9 5-5 5 5\" />";
    public const string Ellipsis = "<circle cx=\"12\" cy=\"12\" r=\"1\" /> <circle cx=\"19\" cy=\"12\" r=\"1\" /> <circle cx=\"5\" cy=\"12\" r=\"1\" />";
    public const string EyeOff = "<path d=\"M10.7 5.1A10.7 10.7 0 0 1 22 12a13 13 0 0 1-1.7 2.7\" /> <path d=\"M6.6 6.6A13.5 13.5 0 0 0 2 12s3.6 7 10 7a9.7 9.7 0 0 0 5.4-1.6\" /> <path d=\"M9.9 9.9a3 3 0 0 0 4.2 4.2\" /> <path d=\"m2 2 20 20\" />";
}
