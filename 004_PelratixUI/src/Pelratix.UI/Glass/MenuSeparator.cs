namespace Pelratix.UI.Glass;

/// <summary>A hairline between two groups of menu items.</summary>
/// <remarks>Inset from the menu's own edge, so it never reaches the border it is already inside.</remarks>
public class MenuSeparator : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// The separator role lets assistive tech announce the break between groups. The mx margins
    /// give the inset.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        => __builder.AddMarkupContent(0, @"<div role=""separator"" class=""mx-2 my-1 h-px shrink-0 bg-tint/12 phone:mx-2.5 phone:my-[5px]""></div>");
}
