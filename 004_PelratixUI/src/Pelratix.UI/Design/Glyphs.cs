namespace Pelratix.UI.Design;

/// <summary>How each <see cref="Glyph"/> is drawn: the inner elements of a 24-unit SVG stroked in currentColor.</summary>
public static class Glyphs
{
    /// <summary>The SVG elements of each glyph.</summary>
    public static IReadOnlyDictionary<Glyph, string> Markup { get; } = new Dictionary<Glyph, string>
    {
        [Glyph.Alert] = "<path d=\"m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3\" /> <path d=\"M12 9v4\" /> <path d=\"M12 17h.01\" />",
        [Glyph.Ban] = "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M4.929 4.929 19.07 19.071\" />",
        [Glyph.BellOff] = "<path d=\"M10.268 21a2 2 0 0 0 3.464 0\" /> <path d=\"M17 17H4a1 1 0 0 1-.74-1.673C4.59 13.956 6 12.499 6 8a6 6 0 0 1 .258-1.742\" /> <path d=\"m2 2 20 20\" /> <path d=\"M8.668 3.01A6 6 0 0 1 18 8c0 2.687.77 4.653 1.707 6.05\" />",
        [Glyph.Check] = "<path d=\"M20 6 9 17l-5-5\" />",
        [Glyph.CheckDouble] = "<path d=\"m2 12.5 4.5 4.5L15 7\" /> <path d=\"m11.5 15.5 1.5 1.5L22 7\" />",
        [Glyph.ChevronLeft] = "<path d=\"m15 18-6-6 6-6\" />",
        [Glyph.ChevronRight] = "<path d=\"m9 18 6-6-6-6\" />",
        [Glyph.Clock] = "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M12 6v6l4 2\" />",
        [Glyph.Crown] = "<path d=\"M3 7l4.5 5L12 4l4.5 8L21 7l-2 11H5z\" /> <path d=\"M5 21h14\" />",
        [Glyph.Edit] = "<path d=\"M4 20h4L19 9l-4-4L4 16z\" /> <path d=\"m13 7 4 4\" />",
        [Glyph.FaceId] = "<path d=\"M3 7V5a2 2 0 0 1 2-2h2\" /> <path d=\"M17 3h2a2 2 0 0 1 2 2v2\" /> <path d=\"M21 17v2a2 2 0 0 1-2 2h-2\" /> <path d=\"M7 21H5a2 2 0 0 1-2-2v-2\" /> <path d=\"M8 14s1.5 2 4 2 4-2 4-2\" /> <path d=\"M9 9h.01\" /> <path d=\"M15 9h.01\" />",
        [Glyph.File] = "<path d=\"M6 22a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h8a2.4 2.4 0 0 1 1.704.706l3.588 3.588A2.4 2.4 0 0 1 20 8v12a2 2 0 0 1-2 2z\" /> <path d=\"M14 2v5a1 1 0 0 0 1 1h5\" />",
        [Glyph.Globe] = "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M2 12h20\" /> <path d=\"M12 2a15 15 0 0 1 0 20 15 15 0 0 1 0-20\" />",
        [Glyph.Image] = "<rect width=\"18\" height=\"18\" x=\"3\" y=\"3\" rx=\"2\" ry=\"2\" /> <circle cx=\"9\" cy=\"9\" r=\"2\" /> <path d=\"m21 15-3.086-3.086a2 2 0 0 0-2.828 0L6 21\" />",
        [Glyph.Laptop] = "<rect x=\"4\" y=\"5\" width=\"16\" height=\"11\" rx=\"2\" /> <path d=\"M2 20h20\" />",
        [Glyph.Link] = "<path d=\"M10 14a4 4 0 0 0 5.66 0l3-3a4 4 0 0 0-5.66-5.66l-1 1\" /> <path d=\"M14 10a4 4 0 0 0-5.66 0l-3 3a4 4 0 0 0 5.66 5.66l1-1\" />",
        [Glyph.LogOut] = "<path d=\"M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4\" /> <path d=\"m16 17 5-5-5-5\" /> <path d=\"M21 12H9\" />",
        [Glyph.Mic] = "<path d=\"M12 19v3\" /> <path d=\"M19 10v2a7 7 0 0 1-14 0v-2\" /> <rect x=\"9\" y=\"2\" width=\"6\" height=\"13\" rx=\"3\" />",
        [Glyph.MoonWane] = "<path d=\"M12 3a9 9 0 0 0 0 18 12 12 0 0 1 0-18z\" />",
        [Glyph.Phone] = "<path d=\"M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 6.392 6.384\" />",
        [Glyph.PhoneOff] = "<path d=\"M10.1 13.9a14 14 0 0 0 3.732 2.668 1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2 18 18 0 0 1-12.728-5.272\" /> <path d=\"M22 2 2 22\" /> <path d=\"M4.76 13.582A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 .244.473\" />",
        [Glyph.Qr] = "<rect x=\"3\" y=\"3\" width=\"7\" height=\"7\" rx=\"1\" /> <rect x=\"14\" y=\"3\" width=\"7\" height=\"7\" rx=\"1\" /> <rect x=\"3\" y=\"14\" width=\"7\" height=\"7\" rx=\"1\" /> <path d=\"M14 14h3v3h-3z\" /> <path d=\"M21 14v.01\" /> <path d=\"M14 21h.01\" /> <path d=\"M17 21h4v-4\" />",
        [Glyph.Search] = "<path d=\"m21 21-4.34-4.34\" /> <circle cx=\"11\" cy=\"11\" r=\"8\" />",
        [Glyph.Settings] = "<circle cx=\"12\" cy=\"12\" r=\"3\" /> <circle cx=\"12\" cy=\"12\" r=\"7\" /> <path d=\"M12 2v3\" /> <path d=\"M12 19v3\" /> <path d=\"M2 12h3\" /> <path d=\"M19 12h3\" /> <path d=\"m4.9 4.9 2.1 2.1\" /> <path d=\"m17 17 2.1 2.1\" /> <path d=\"m4.9 19.1 2.1-2.1\" /> <path d=\"m17 7 2.1-2.1\" />",
        [Glyph.UserMinus] = "<circle cx=\"9\" cy=\"8\" r=\"4\" /> <path d=\"M2 21v-1a6 6 0 0 1 6-6h2a6 6 0 0 1 6 6v1\" /> <path d=\"M16 11h6\" />",
        [Glyph.UserPlus] = "<circle cx=\"9\" cy=\"8\" r=\"4\" /> <path d=\"M2 21v-1a6 6 0 0 1 6-6h2a6 6 0 0 1 6 6v1\" /> <path d=\"M19 8v6\" /> <path d=\"M16 11h6\" />",
        [Glyph.Users] = "<path d=\"M16 21v-2a4 4 0 0 0-4-4H6a4 4 0 0 0-4 4v2\" /> <path d=\"M16 3.128a4 4 0 0 1 0 7.744\" /> <path d=\"M22 21v-2a4 4 0 0 0-3-3.87\" /> <circle cx=\"9\" cy=\"7\" r=\"4\" />",
        [Glyph.Video] = "<path d=\"m16 13 5.223 3.482a.5.5 0 0 0 .777-.416V7.87a.5.5 0 0 0-.752-.432L16 10.5\" /> <rect x=\"2\" y=\"6\" width=\"14\" height=\"12\" rx=\"2\" />",
        [Glyph.X] = "<path d=\"M18 6 6 18\" /> <path d=\"m6 6 12 12\" />",
    };
}
