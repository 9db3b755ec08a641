namespace Pelratix.UI.Glass;

using System.Linq;

/// <summary>
/// A voice message's listen bar: a row of rounded little bars, one per height, in the current colour.
/// </summary>
/// <remarks>
/// Played or not is one colour either way — only the bars past how much a listen has played through
/// (<see cref="Progress"/> given) sit dimmed.
/// </remarks>
public class Wave : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>How many bars a second of a voice message gets.</summary>
    public const int BarsPerSecond = 2;

    /// <summary>The bars, each this many pixels high.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    [Microsoft.AspNetCore.Components.EditorRequired]
    public required System.Collections.Generic.IReadOnlyList<int> Heights { get; set; }

    /// <summary>How much of the message has been played through, between 0 and 1 — the bars to it as they are, the rest dimmed — or none at all, every bar as played.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public double? Progress { get; set; }

    /// <summary>Classes added to the row's own.</summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public string? Class { get; set; }

    /// <summary>The bars as <paramref name="seed"/>'s own bytes make them out: <paramref name="count"/> bars, each between a fifth of <paramref name="highest"/> (at least 2) and <paramref name="highest"/> itself.</summary>
    public static System.Collections.Generic.IReadOnlyList<int> Of(System.Guid seed, int count, int highest)
    {
        // A Guid gives 16 bytes, so from bar 16 on the heights repeat: bar 16 is bar 0 again. With
        // highest 20, lowest is 4 and each bar is 4 + byte % 17, so it falls in 4..20. With
        // highest 5, lowest is held at 2.
        var bytes = seed.ToByteArray();
        var lowest = System.Math.Max(2, highest / 5);

        return [.. System.Linq.Enumerable.Range(0, count)
            .Select(index => lowest + (bytes[index % bytes.Length] % (highest - lowest + 1)))];
    }

    /// <summary>
    /// Progress is clamped to 0..1 and rounded half to even. At 0.5, 30 bars give 15 played, but 5
    /// bars give 2.5, which rounds to 2. With no Progress every bar counts as played.
    /// </summary>
    private int PlayedBars => this.Progress is { } progress
        ? (int)System.Math.Round(this.Heights.Count * System.Math.Clamp(progress, 0, 1))
        : this.Heights.Count;

    /// <summary>
    /// With no Progress there is no dim class, so nothing is dimmed however PlayedBars comes out.
    /// </summary>
    private string? DimClass => this.Progress.HasValue ? "opacity-30" : null;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
#pragma warning disable ASP0006, ASPLIB0002, MA0092, BL0006 // Component API
        __builder.OpenElement(0, "span");
        // A null Class concatenates as empty, leaving only a trailing space.
        __builder.AddAttribute(1, "class", "flex min-w-0 items-center overflow-hidden " + this.Class);
        // The bars are decoration only, so the whole row is hidden from screen readers.
        __builder.AddAttribute(2, "aria-hidden", "true");
        for (var index = 0; index < this.Heights.Count; index++)
        {
            // Every bar reuses sequence numbers 3 to 5. Without a key, the diff matches bars by
            // position.
            __builder.OpenElement(3, "i");
            __builder.AddAttribute(4, "class", "block w-[2.5px] shrink-0 rounded-full bg-current " + (index < this.PlayedBars ? null : this.DimClass));
            __builder.AddAttribute(5, "style", "height:" + this.Heights[index] + "px");
            __builder.CloseElement();
        }

        __builder.CloseElement();
#pragma warning restore ASP0006, ASPLIB0002, MA0092, BL0006 // Component API
    }
}
