using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Layout;

/// <summary>
/// The layout of the entry: the pages of getting into the application, which share nothing of its frame.
/// </summary>
public class Bare : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddContent(0, Body);
    }
}
