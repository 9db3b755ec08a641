using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Design;

/// <summary>Up to three occupants, stacked as one group face; each member is
/// drawn at 23/40 of the group's size.</summary>
public class MoonGroup : ComponentBase
{
    /// <summary>The group's overall size, in pixels.</summary>
    [Parameter]
    public int Size { get; set; } = 48;

    /// <summary>The occupants' seeds, in order; only the first three are
    /// drawn.</summary>
    [Parameter]
    [EditorRequired]
    public required IReadOnlyList<string> Seeds { get; set; }

    /// <summary>
    /// Dividing by 40d keeps the fraction before rounding. Size 48 gives 27.6, so 28. Math.Round
    /// rounds halves to even, so Size 20 gives 11.5, which becomes 12.
    /// </summary>
    private int MemberSize => (int)Math.Round(Size * 23 / 40d);

    /// <summary>
    /// With fewer than three seeds, fewer members are drawn. An empty list renders only the outer
    /// span.
    /// </summary>
    private IEnumerable<(string Seed, int Index)> Members =>
        Seeds.Take(3).Select((seed, index) => (seed, index));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "moon-group");
        builder.AddAttribute(2, "style", "--size:" + Size + "px");
        builder.AddAttribute(3, "aria-hidden", "true");

        foreach (var (seed, index) in Members)
        {
            // Reusing the same sequence numbers on every iteration is expected for loops.
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "stack-member m" + index);

            builder.OpenComponent<Moon>(8);
            builder.AddComponentParameter(9, "Seed", seed);
            builder.AddComponentParameter(10, "Size", MemberSize);
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
