using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Design;

/// <summary>One occupant's face: a disc in their hue carrying either a phase
/// shade or a creature outline, with a halo at larger sizes.</summary>
public class Moon : ComponentBase
{
    /// <summary>How far the shade sits off the disc's centre, as a share of its
    /// size.</summary>
    private const double ShadeOffset = 0.6458333333333334;

    /// <summary>The halo's stroke, in pixels.</summary>
    private const double HaloLine = 2.5;

    private MoonLook _look;

    [Parameter]
    public int Size { get; set; } = 48;

    [Parameter]
    public string? Seed { get; set; }

    /// <summary>Draws the app's mark face instead of a seeded look; the logo
    /// uses it.</summary>
    [Parameter]
    public bool IsMark { get; set; }

    /// <summary>Leaves the halo off, whatever the size.</summary>
    [Parameter]
    public bool IsBare { get; set; }

    private bool HasHalo => !IsBare && Size >= MoonLook.HaloSize && _look.Halo != Halo.None;

    private string? Outline => Creatures.Outline(_look.Kind);

    private string? Mirror => _look.IsMirrored ? "matrix(-1 0 0 1 48 0)" : null;

    /// <summary>Canvas units per pixel.</summary>
    private double Unit => 48d / Size;

    private string HaloWidth => Number(HaloLine * Unit);

    private string HaloRadius => Number(29d - HaloLine * Unit / 2d);

    /// <summary>The dash pattern's arc lengths are <em>constant</em> in
    /// pixels — 10px then 6.7px, or 2.5 then 5.8: the dash always measures
    /// the same length.</summary>
    private string? Dashes => _look.Halo switch
    {
        Halo.Dashed => $"{Number(10 * Unit)} {Number(6.7 * Unit)}",
        Halo.Dotted => $"{Number(HaloLine * Unit)} {Number(5.8 * Unit)}",
        _ => null,
    };

    private string Style
    {
        get
        {
            double radians = _look.Phase * Math.PI / 180.0;
            string x = (Math.Cos(radians) * ShadeOffset * 100).ToString("0.##", CultureInfo.InvariantCulture);
            string y = (Math.Sin(radians) * ShadeOffset * 100).ToString("0.##", CultureInfo.InvariantCulture);
            return $"--size:{Size}px;--hue:{_look.Color};--shade-x:{x}%;--shade-y:{y}%";
        }
    }

    private static string Number(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    protected override void OnParametersSet()
    {
        _look = IsMark ? MoonLook.Mark : MoonLook.Of(Seed ?? string.Empty);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "luna");
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "aria-hidden", "true");

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "disc");

        string? outline = Outline;
        if (outline != null)
        {
            builder.OpenElement(8, "svg");
            builder.AddAttribute(9, "class", "creature");
            builder.AddAttribute(10, "viewBox", "0 0 48 48");
            builder.OpenElement(12, "path");
            builder.AddAttribute(13, "fill-rule", "evenodd");
            builder.AddAttribute(14, "d", outline);
            builder.AddAttribute(15, "transform", Mirror);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(17, "<span class=\"shade\"></span>");
        }

        builder.CloseElement();

        if (HasHalo)
        {
            builder.OpenElement(18, "svg");
            builder.AddAttribute(19, "class", "halo");
            builder.AddAttribute(20, "viewBox", "0 0 58 58");
            builder.AddAttribute(21, "fill", "none");
            builder.AddAttribute(22, "stroke", "currentColor");
            builder.AddAttribute(23, "stroke-width", HaloWidth);
            builder.OpenElement(25, "circle");
            builder.AddAttribute(26, "cx", "29");
            builder.AddAttribute(27, "cy", "29");
            builder.AddAttribute(28, "r", HaloRadius);
            builder.AddAttribute(29, "stroke-dasharray", Dashes);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
