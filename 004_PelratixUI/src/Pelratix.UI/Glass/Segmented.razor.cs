using Pelratix.Client.Media;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Glass;

/// <summary>A segmented control: mutually exclusive options, one of which is always selected.</summary>
/// <remarks>
/// <para>
/// Every segment is at least 84px wide, and only the selected one is
/// highlighted.
/// </para>
/// <para>
/// The hit area is a native radio input stretched over the segment, rather than
/// the text.
/// </para>
/// </remarks>
public class Segmented<TValue> : ComponentBase
{
    /// <summary>
    /// A fresh name per instance keeps two controls on one page from sharing one radio group. If
    /// they shared it, checking a segment in one would uncheck the other.
    /// </summary>
    private readonly string _name = $"segmented-{System.Guid.NewGuid():N}";

    /// <summary>The options, in the order they are shown.</summary>
    [Parameter, EditorRequired]
    public System.Collections.Generic.IReadOnlyList<TValue> Options { get; set; } = [];

    /// <summary>How an option appears on screen.</summary>
    [Parameter, EditorRequired]
    public System.Func<TValue, string> Text { get; set; } = option => (string)$"{option}";

    /// <summary>
    /// Matched against each option with the default equality comparer. When it matches none,
    /// including null, no segment is checked.
    /// </summary>
    [Parameter]
    public TValue? Value { get; set; }

    [Parameter]
    public EventCallback<TValue> ValueChanged { get; set; }

    /// <summary>Accessible name of the whole group.</summary>
    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public bool IsDisabled { get; set; }

    [Inject]
    private IHaptics Haptics { get; set; } = null!;

    private System.Threading.Tasks.Task ChooseAsync(TValue option)
    {
        // Choosing a setting is a nudge; keeping the current one is not.
        Haptics.Play(Haptic.Selection);
        // The control never sets Value itself. The selection moves only when the parent passes the
        // new Value back.
        return ValueChanged.InvokeAsync(option);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "role", "radiogroup");
        builder.AddAttribute(2, "aria-label", Label);
        builder.AddAttribute(3, "class", $"inline-flex h-7 shrink-0 gap-px rounded-segment bg-tint/7 p-0.5 has-focus-visible:outline-2 has-focus-visible:outline-offset-2 has-focus-visible:outline-accent {(IsDisabled ? "pointer-events-none opacity-35" : null)}");

        foreach (var option in Options)
        {
            var isSelected = System.Collections.Generic.EqualityComparer<TValue>.Default.Equals(option, Value);

            builder.OpenElement(4, "label");
            builder.AddAttribute(5, "class", $"relative flex h-6 min-w-[84px] flex-1 cursor-pointer items-center justify-center rounded-menu px-3 text-body transition {(isSelected ? "bg-tint/16 font-semibold text-label" : "font-medium text-label-secondary hover:bg-tint/8 active:bg-tint/12")}");

            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "type", "radio");
            builder.AddAttribute(8, "name", _name);
            builder.AddAttribute(9, "class", "absolute inset-0 m-0 cursor-pointer appearance-none rounded-menu outline-none");
            builder.AddAttribute(10, "checked", isSelected);
            builder.AddAttribute(11, "disabled", IsDisabled);
            // onchange fires only when a radio becomes checked, so clicking the segment already
            // selected calls nothing. The loop variable is fresh each pass, so each segment sends
            // its own option.
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ChooseAsync(option)));
            builder.CloseElement();

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "pointer-events-none relative");
            builder.AddContent(16, Text(option));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
