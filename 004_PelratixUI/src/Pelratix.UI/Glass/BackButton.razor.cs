using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>
/// The leading control of a sheet toolbar that goes back to the list it covers.
/// </summary>
/// <remarks>
/// A <see cref="RoundButton"/> wearing a chevron, or an arrow on the phone.
/// </remarks>
public class BackButton : ComponentBase
{
    /// <summary>
    /// What the control is named for assistive technology (<c>Back</c> unless overridden).
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Whether the control is rendered at its smaller size — the in-call sheet's header uses it so
    /// the call's own controls read as the largest features of a cleared screen.
    /// </summary>
    [Parameter]
    public bool IsSmall { get; set; }

    /// <summary>Raised when the control is activated (click, or <c>Enter</c><c>Space</c>).</summary>
    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RoundButton>(0);
        builder.AddComponentParameter(1, "Shape", "<path d=\"m15 18-6-6 6-6\" />");
        builder.AddComponentParameter(2, "PhoneShape", "<path d=\"m12 19-7-7 7-7\" /> <path d=\"M19 12H5\" />");
        builder.AddComponentParameter(3, "Label", Label ?? Messages.Common.Back);
        builder.AddComponentParameter(4, "IsSmall", IsSmall);
        builder.AddComponentParameter(5, "OnClick", OnClick);
        builder.CloseComponent();
    }
}
