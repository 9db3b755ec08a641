using System.Globalization;
using Pelratix.UI.Design;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>
/// A round avatar disc whose color, shade, outline and halo are derived from
/// a seed.
/// </summary>
public class Moon : ComponentBase
{
    /// <summary>
    /// This is the fraction of the disc the shade moves along the phase angle. Phase 0 gives
    /// --shade-x 65%, --shade-y 0%; phase 90 gives 0% and 65%.
    /// </summary>
    private const double ShadeOffset = 0.65;
    private const double HaloLine = 2.5;
    private const double SmallHaloLine = 1.5;

    MoonLook _look = MoonLook.Mark;   // derived per seed

    /// <summary>The disc's diameter in pixels.</summary>
    [Parameter]
    public int Size { get; set; } = 48;

    /// <summary>The smallest diameter at which the halo is drawn.</summary>
    [Parameter]
    public int HaloFrom { get; set; } = 96;

    /// <summary>The seed the moon's look is derived from.</summary>
    [Parameter]
    public string? Seed { get; set; }

    /// <summary>
    /// Takes precedence over IsNobody and Seed.
    /// </summary>
    [Parameter]
    public bool IsMark { get; set; }

    /// <summary>Draws the look for an unknown creature, with a dark shade.</summary>
    [Parameter]
    public bool IsNobody { get; set; }

    /// <summary>The plain glyph, no halo at all.</summary>
    [Parameter]
    public bool IsBare { get; set; }

    /// <summary>Adds a soft glow in the moon's own hue.</summary>
    [Parameter]
    public bool IsGlowing { get; set; }

    bool HasHalo => !IsBare && Size >= HaloFrom && _look.Halo != Halo.None;
    string? Outline => Creatures.Outline(_look.Kind);
    string? Mirror => _look.IsMirrored ? "matrix(-1 0 0 1 48 0)" : null;
    /// <summary>
    /// Converts screen pixels into viewBox units. The halo's 58-unit box is drawn 58/48 of Size, so
    /// both boxes use Size/48 px per unit. Size 96 gives 0.5.
    /// </summary>
    double Unit => 48d / Size;
    /// <summary>
    /// Below 96 px the line is 1.5 px instead of 2.5 px. At Size 96 it is 2.5 × 0.5 = "1.25" units.
    /// </summary>
    string HaloWidth => Number((Size < 96 ? SmallHaloLine : HaloLine) * Unit);
    /// <summary>
    /// The radius is pulled in by half the stroke so the line's outer edge meets the box edge. Size
    /// 96 gives 29 − 0.625 = 28.375.
    /// </summary>
    string HaloRadius => Number(29d - (Size < 96 ? SmallHaloLine : HaloLine) * Unit / 2);
    /// <summary>
    /// Dash and gap lengths are fixed screen pixels converted like the width. Every other halo kind
    /// draws solid.
    /// </summary>
    string? Dashes => _look.Halo switch
    {
        Halo.Dashed => $"{Number(10 * Unit)} {Number(6.7 * Unit)}",
        Halo.Dotted => $"{Number(HaloLine * Unit)} {Number(5.8 * Unit)}",
        _ => null,
    };

    /// <summary>
    /// A negative cycle gets one fixed literal color instead of a theme variable.
    /// </summary>
    string Hue => _look.Hue switch
    {
        < 0 => "#d9d1c7",
        0 => "var(--a-accent-primary)",        // the default avatar
        _ => $"var(--a-avatar-{_look.Hue})",   // cycle N is `avatar-N`
    };

    string Style =>
        $"--size:{Size}px;width:{Size}px;height:{Size}px;--hue:{Hue};" +
        $"--shade-x:{Number(Math.Cos(_look.Phase * Math.PI / 180) * ShadeOffset * 100)}%;" +
        $"--shade-y:{Number(Math.Sin(_look.Phase * Math.PI / 180) * ShadeOffset * 100)}%";

    /// <summary>
    /// Runs on every parameter set, so a new seed re-derives the look. A null Seed derives from the
    /// empty string.
    /// </summary>
    protected override void OnParametersSet() => _look = IsMark ? MoonLook.Mark
        : IsNobody ? MoonLook.Nobody : MoonLook.Of(Seed ?? string.Empty);

    /// <summary>
    /// Invariant culture keeps "." as the decimal point in CSS and SVG. At most three decimals,
    /// trailing zeros dropped: 2.0 → "2", 1.25 → "1.25".
    /// </summary>
    static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "relative inline-block shrink-0 text-(--hue) " + (IsGlowing ? "rounded-full shadow-[0_0_calc(var(--size)*0.45)_color-mix(in_srgb,var(--hue)_35%,transparent)]" : null));
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "aria-hidden", "true");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "absolute inset-0 overflow-hidden rounded-full bg-(--hue) forced-colors:border forced-colors:border-[CanvasText]");
        // A kind with an outline draws its shade as that path. Otherwise the shade is the offset
        // disc.
        if (Outline is { } path)
        {
            builder.OpenElement(6, "svg");
            // rtl mirrors the shade in right-to-left layouts.
            builder.AddAttribute(7, "class", "absolute inset-0 size-full fill-moon-shade forced-colors:forced-color-adjust-none rtl:-scale-x-100");
            builder.AddAttribute(8, "viewBox", "0 0 48 48");
            builder.OpenElement(9, "path");
            builder.AddAttribute(10, "fill-rule", "evenodd");
            builder.AddAttribute(11, "d", path);
            builder.AddAttribute(12, "transform", Mirror);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The shade: a second disc offset by the seed's phase.
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "absolute inset-0 translate-x-(--shade-x) translate-y-(--shade-y) rounded-full " + (IsNobody ? "bg-[#291714]" : "bg-moon-shade") + " forced-colors:forced-color-adjust-none rtl:-translate-x-(--shade-x)");
            builder.CloseElement();
        }
        builder.CloseElement();

        // A ring around the moon, viewBox 58, outset by 5/48 of the disc.
        if (HasHalo)
        {
            builder.OpenElement(15, "svg");
            builder.AddAttribute(16, "class", "absolute -inset-[calc(var(--size)*5/48)] size-[calc(var(--size)*58/48)]");
            builder.AddAttribute(17, "viewBox", "0 0 58 58");
            builder.AddAttribute(18, "fill", "none");
            builder.AddAttribute(19, "stroke", "currentColor");
            builder.AddAttribute(20, "stroke-width", HaloWidth);
            builder.OpenElement(21, "circle");
            builder.AddAttribute(22, "cx", "29");
            builder.AddAttribute(23, "cy", "29");
            builder.AddAttribute(24, "r", HaloRadius);
            builder.AddAttribute(25, "stroke-dasharray", Dashes);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
