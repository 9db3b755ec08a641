using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Calling;

/// <summary>The set behind a call: a stage with stars, unless it is a video call by day,
/// that holds its content in one column.</summary>
public partial class CallStage : ComponentBase
{
    [Parameter] public bool IsVideo { get; set; }
    [Parameter] public bool IsNight { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
}
