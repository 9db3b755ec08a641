using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>
/// A cluster of up to three seed-colored <see cref="Moon"/>s inside one
/// square of <see cref="Size"/>.
/// </summary>
public class MoonGroup : ComponentBase
{
    /// <summary>The cluster's own width and height.</summary>
    [Parameter]
    public int Size { get; set; } = 40;

    /// <summary>Up to three seeds; any beyond the third are ignored.</summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<string> Seeds { get; set; }

    // Each member is twenty-three fortieths of the cluster.
    private int MemberSize => (int)Math.Round(Size * 23 / 40d);

    /// <summary>
    /// The index picks each member's place. Take(3) keeps only indexes 0 to 2.
    /// </summary>
    private IEnumerable<(string Seed, int I)> Members =>
        Seeds.Take(3).Select((seed, index) => (Seed: seed, index));

    /// <summary>
    /// Offsets are fortieths of the cluster, some negative, so members overlap and poke past the
    /// square.
    /// </summary>
    private static string Place(int index) => index switch
    {
        0 => "start-[calc(var(--size)*-2/40)] top-[calc(var(--size)*-1/40)]",
        1 => "start-[calc(var(--size)*15/40)] top-[calc(var(--size)*3/40)]",
        _ => "start-[calc(var(--size)*7/40)] top-[calc(var(--size)*15/40)]",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "relative inline-block shrink-0");
        builder.AddAttribute(2, "style", $"width:{Size}px;height:{Size}px;--size:{Size}px");
        builder.AddAttribute(3, "aria-hidden", "true");
        // Later members come later in the DOM and paint over earlier ones.
        foreach (var (seed, index) in Members)
        {
            builder.OpenElement(4, "span");
            // Padding in the --ring color draws a rim that separates overlapping moons.
            builder.AddAttribute(5, "class", Place(index) + " absolute flex rounded-full bg-(--ring) p-[calc(var(--size)*2/40)]");
            builder.OpenComponent<Moon>(6);
            builder.AddComponentParameter(7, "Seed", seed);
            // MemberSize rounds, e.g. Size 48 gives 27.6 → 28.
            builder.AddComponentParameter(8, "Size", MemberSize);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
