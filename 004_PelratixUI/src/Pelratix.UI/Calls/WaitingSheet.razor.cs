using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Calls;

/// <summary>A second call, ringing behind the one under way: end the current one and take it, or decline it, perhaps to write instead. Only an answer, or the caller giving up, closes it.</summary>
public partial class WaitingSheet : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }

    /// <summary>Who is calling.</summary>
    [Parameter] public string Caller { get; set; } = "";

    /// <summary>The caller's moon.</summary>
    [Parameter] public string? Seed { get; set; }

    /// <summary>Whom the current call is with.</summary>
    [Parameter] public string Current { get; set; } = "";

    /// <summary>How far the current call has got.</summary>
    [Parameter] public string Time { get; set; } = "";

    [Parameter] public EventCallback OnTake { get; set; }

    [Parameter] public EventCallback OnDecline { get; set; }

    [Parameter] public EventCallback OnDeclineAndWrite { get; set; }
}
