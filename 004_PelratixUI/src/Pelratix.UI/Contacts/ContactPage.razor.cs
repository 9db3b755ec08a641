using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Contacts;

/// <summary>
/// The old contact URL: forwards to the chat view, which now owns peer pages.
/// </summary>
[Route("/contact/{Symbols}")]
public partial class ContactPage : ComponentBase
{
    private bool _isLeft;

    [Parameter]
    public string Symbols { get; set; }=string.Empty;

    [Inject]
    private NavigationManager Navigation { get; set; }=null!;

    protected override void OnParametersSet()
    {
        if (_isLeft)
        {
            return;
        }
        _isLeft=true;
        Navigation.NavigateTo($"/chat/{Uri.EscapeDataString(Symbols)}?info=1", forceLoad: false,
            replace: true);
    }
}
