using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Design;

/// <summary>Top bar with its content, an optional search row below it and cascaded content underneath.</summary>
public partial class TopBar : ComponentBase
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public RenderFragment? Search { get; set; }

    [Parameter]
    public bool IsGlass { get; set; } = true;

    [CascadingParameter(Name = "UnderTopBar")]
    public RenderFragment? Under { get; set; }
}
