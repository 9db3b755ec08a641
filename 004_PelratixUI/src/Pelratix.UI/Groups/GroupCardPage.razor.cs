using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Groups;

/// <summary>
/// Sends the group's info address on to the group page with its info sheet open.
/// </summary>
[Route("/group/{GroupId:guid}/info")]
public class GroupCardPage : ComponentBase
{
    private bool _isLeft;

    [Parameter]
    public Guid GroupId { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    protected override void OnParametersSet()
    {
        // Parameters can be set again, so the flag keeps the redirect to one per instance.
        if (_isLeft)
            return;
        _isLeft = true;

        // Replacing the history entry keeps Back from returning here and redirecting again.
        Navigation.NavigateTo($"/group/{GroupId}?info=1", forceLoad: false, replace: true);
    }
}
