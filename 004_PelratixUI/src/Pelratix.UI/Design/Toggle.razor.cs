using Pelratix.Client.Media;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Design;

/// <summary>Binary toggle rendered as a native switch so keyboard and assistive technology work.</summary>
/// <remarks>
/// The thumb moves to the new state at once and settles on the bound value once the change
/// has been handled, so a rejected change returns where it started.
/// </remarks>
public partial class Toggle : ComponentBase
{
    private bool _shown;

    [Parameter]
    public bool IsOn { get; set; }

    [Parameter]
    public EventCallback<bool> IsOnChanged { get; set; }

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public bool IsDisabled { get; set; }

    [Inject]
    private IHaptics Haptics { get; set; } = null!;

    protected override void OnParametersSet() => _shown = IsOn;

    private async Task ChangeAsync(ChangeEventArgs change)
    {
        var wanted = change.Value is true;
        _shown = wanted;
        StateHasChanged();
        Haptics.Play(Haptic.Selection);
        await Task.Yield();
        await IsOnChanged.InvokeAsync(wanted);
        _shown = IsOn;
    }
}
