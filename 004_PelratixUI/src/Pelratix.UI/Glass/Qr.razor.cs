/*
 * Renders text as an SVG QR code: flat rectangles when no seed is given, or round dots with a moon
 * laid over the centre when one is. OnParametersSet gets the module matrix from QRCoder, removes
 * its quiet zone, and stores the size, alignment marks and path data in fields that
 * BuildRenderTree reads. Finder patterns, and alignment patterns in the seeded form, are kept out
 * of the path. They are drawn separately as rounded outlined rectangles with a filled centre.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using QRCoder;

namespace Pelratix.UI.Glass;

/// <summary>A crisp QR code, optionally marked with the account's phase moon at its centre.</summary>
public class Qr : ComponentBase
{
    /// <summary>
    /// The module matrix is read as padded by this many blank modules on every side, so every index
    /// into it below adds this offset.
    /// </summary>
    private const int QuietZone = 4;
    private const int FinderSize = 7;

    // Fixed background colours rather than `currentColor`, so the code also
    // scans on the light theme, where `currentColor` would resolve to white.
    private const string Fill = "fill-moon-shade";
    private const string Stroke = "stroke-moon-shade";
    /// <summary>
    /// Indexed by QR version: the row and column centres of the alignment patterns for versions 2
    /// to 10. Entries 0 and 1 are empty. Versions from 11 up fall outside the table, get no
    /// separate marks, and so have their alignment modules drawn as ordinary dots.
    /// </summary>
    private static readonly int[][] AlignmentCentres =
    [
        [], [], [6, 18], [6, 22], [6, 26], [6, 30], [6, 34],
        [6, 22, 38], [6, 24, 42], [6, 26, 46], [6, 28, 50],
    ];

    /// <summary>
    /// Side length of the code in modules, without the quiet zone; it also sets the viewBox.
    /// </summary>
    private int _modules;
    private string _path = string.Empty;
    private (int X, int Y)[] _alignments = [];
    /// <summary>
    /// Cache key of the last generated code; it is null until the first generation, so the first
    /// call always generates.
    /// </summary>
    private string? _encoded;

    /// <summary>What to encode.</summary>
    [Parameter, EditorRequired]
    public required string Text { get; set; }

    /// <summary>Accessible name announced for the code.</summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>Identifies the account whose phase moon marks the centre of the code.</summary>
    [Parameter]
    public string? Seed { get; set; }

    /// <summary>
    /// Top-left corners of the three finder patterns; for a 21-module code these are (0,0), (14,0)
    /// and (0,14).
    /// </summary>
    private IEnumerable<(int X, int Y)> Finders => [(0, 0), (_modules - FinderSize, 0), (0, _modules - FinderSize)];

    protected override void OnParametersSet()
    {
        // The key ignores the seed's value and keeps only whether there is one, because the path
        // depends on that alone; the moon is given the seed at render time.
        var encoded = $"{Seed is null}{Text}";
        if (encoded == _encoded) return;

        using var generator = new QRCodeGenerator();
        // The seeded code is partly covered by the centre moon, so it uses error correction level
        // H; the plain code uses level L.
        using var data = generator.CreateQrCode(Text, Seed is null ? QRCodeGenerator.ECCLevel.L : QRCodeGenerator.ECCLevel.H);
        var matrix = data.ModuleMatrix;
        // Example: a version 1 code has 21 modules, so the matrix has 29 rows and 29 - 8 gives 21.
        _modules = matrix.Count - QuietZone * 2;
        _alignments = Seed is not null && data.Version < AlignmentCentres.Length
            ? Alignments(AlignmentCentres[data.Version]) : [];
        _path = Seed is null ? Trace(matrix, _modules) : Dots(matrix, _modules, _alignments);
        _encoded = encoded;
    }

    /// <summary>
    /// Adds half a module, which puts a one-unit stroke on module centres. It formats with the
    /// invariant culture so the SVG always gets a dot as the decimal separator.
    /// </summary>
    private static string Half(int module) => (module + 0.5).ToString(CultureInfo.InvariantCulture);

    private static (int X, int Y)[] Alignments(int[] centres)
    {
        var marks = new List<(int X, int Y)>();
        var last = centres.Length - 1;
        // Every row and column centre pair makes a mark except the three corners. Version 2, [6,
        // 18], gives only (18, 18); version 7, [6, 22, 38], gives six marks.
        for (var row = 0; row < centres.Length; row++)
            for (var column = 0; column < centres.Length; column++)
                // Version one has none, and the three patterns that overlap the finders are omitted.
                if (!((row == 0 && column == 0) || (row == 0 && column == last) || (row == last && column == 0)))
                    marks.Add((centres[column], centres[row]));

        return [.. marks];
    }

    private static string Dots(List<BitArray> rows, int modules, (int X, int Y)[] alignments)
    {
        var path = new StringBuilder();
        for (var y = 0; y < modules; y++)
        {
            var row = rows[y + QuietZone];
            for (var x = 0; x < modules; x++)
            {
                // Skips the whole 5×5 block around each alignment centre, since BuildRenderTree
                // draws those patterns itself.
                var aligned = alignments.Any(mark => Math.Abs(mark.X - x) <= 2 && Math.Abs(mark.Y - y) <= 2);
                if (!row[x + QuietZone] || InFinder(x, y, modules) || aligned) continue;
                var cx = (x + 0.1).ToString(CultureInfo.InvariantCulture);
                var cy = (y + 0.5).ToString(CultureInfo.InvariantCulture);
                // A circle of radius 0.4 made from two half arcs: it starts at x + 0.1, goes to x
                // + 0.9 and comes back, centred on the module's middle.
                path.Append($"M{cx} {cy}a.4 .4 0 1 0 .8 0a.4 .4 0 1 0-.8 0z");
            }
        }
        return path.ToString();
    }

    /// <summary>
    /// True inside the 7×7 top-left, top-right or bottom-left corner block; those modules are drawn
    /// as rectangles in BuildRenderTree.
    /// </summary>
    private static bool InFinder(int x, int y, int modules) =>
        (x < FinderSize && y < FinderSize) ||
        (x >= modules - FinderSize && y < FinderSize) ||
        (x < FinderSize && y >= modules - FinderSize);

    /// <summary>The dark modules as a single path, merging each horizontal run into one rectangle.</summary>
    private static string Trace(List<BitArray> rows, int modules)
    {
        var path = new StringBuilder();
        for (var y = 0; y < modules; y++)
        {
            var row = rows[y + QuietZone];
            for (var x = 0; x < modules; x++)
            {
                if (!row[x + QuietZone] || InFinder(x, y, modules)) continue;
                var start = x;
                while (x + 1 < modules && row[x + 1 + QuietZone] && !InFinder(x + 1, y, modules)) x++;
                // Example: dark modules at x = 3, 4 and 5 on row 9 give start 3, run 3 and M3
                // 9h3v1h-3z. x is left at 5, so the for loop resumes at 6.
                var run = x - start + 1;
                path.Append($"M{start} {y}h{run}v1h-{run}z");
            }
        }
        return path.ToString();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "relative block");

        builder.OpenElement(2, "svg");
        builder.AddAttribute(3, "class", "block aspect-square w-full forced-colors:forced-color-adjust-none");
        // The viewBox covers only the modules, so the quiet zone is not drawn inside the SVG.
        builder.AddAttribute(4, "viewBox", $"0 0 {_modules} {_modules}");
        builder.AddAttribute(5, "role", "img");
        builder.AddAttribute(6, "aria-label", Label);

        builder.OpenElement(7, "path");
        builder.AddAttribute(8, "d", _path);
        builder.AddAttribute(9, "class", $"{Fill} forced-colors:fill-black");
        // A null value leaves the attribute out, so the seeded dots keep their smooth edges while
        // the rectangle runs snap to pixels.
        builder.AddAttribute(10, "shape-rendering", Seed is null ? "crispEdges" : null);
        builder.CloseElement();

        foreach (var (x, y) in Finders)
        {
            builder.OpenElement(11, "rect");
            // With Half and a width of 6, the stroke's outer edge spans from x to x + 7, so the
            // ring fills the finder's 7×7 outer border.
            builder.AddAttribute(12, "x", Half(x));
            builder.AddAttribute(13, "y", Half(y));
            builder.AddAttribute(14, "width", "6");
            builder.AddAttribute(15, "height", "6");
            builder.AddAttribute(16, "rx", "1.67");
            builder.AddAttribute(17, "fill", "none");
            builder.AddAttribute(18, "stroke-width", "1");
            builder.AddAttribute(19, "class", $"{Stroke} forced-colors:stroke-black");
            builder.CloseElement();

            builder.OpenElement(21, "rect");
            builder.AddAttribute(22, "x", x + 2);
            builder.AddAttribute(23, "y", y + 2);
            builder.AddAttribute(24, "width", "3");
            builder.AddAttribute(25, "height", "3");
            builder.AddAttribute(26, "rx", "1");
            builder.AddAttribute(27, "class", $"{Fill} forced-colors:fill-black");
            builder.CloseElement();
        }

        foreach (var (x, y) in _alignments)
        {
            builder.OpenElement(28, "rect");
            // The ring runs from x - 1.5 to x + 2.5 with a one-unit stroke, which covers the five
            // modules from x - 2 to x + 2.
            builder.AddAttribute(29, "x", Half(x - 2));
            builder.AddAttribute(30, "y", Half(y - 2));
            builder.AddAttribute(31, "width", "4");
            builder.AddAttribute(32, "height", "4");
            builder.AddAttribute(33, "rx", "1.27");
            builder.AddAttribute(34, "fill", "none");
            builder.AddAttribute(35, "stroke-width", "1");
            builder.AddAttribute(36, "class", $"{Stroke} forced-colors:stroke-black");
            builder.CloseElement();

            builder.OpenElement(38, "circle");
            builder.AddAttribute(39, "cx", Half(x));
            builder.AddAttribute(40, "cy", Half(y));
            builder.AddAttribute(41, "r", "0.45");
            builder.AddAttribute(42, "class", $"{Fill} forced-colors:fill-black");
            builder.CloseElement();
        }

        builder.CloseElement();

        if (Seed is not null)
        {
            builder.OpenElement(43, "span");
            // The black disc takes 24.5% of the code's width and is hidden from assistive
            // technology, so the label set on the svg is the only name announced.
            builder.AddAttribute(44, "class", "absolute top-1/2 left-1/2 grid size-[24.5%] -translate-1/2 place-items-center rounded-full bg-black");
            builder.AddAttribute(45, "aria-hidden", "true");
            builder.OpenComponent<Moon>(46);
            builder.AddComponentParameter(47, "Seed", Seed);
            builder.AddComponentParameter(48, "Size", 40);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
