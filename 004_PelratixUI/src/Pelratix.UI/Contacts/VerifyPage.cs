using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Contacts;

/// <summary>
/// The verify deep link <c>/verify/{symbols}</c>: this component never renders — it hands the address to
/// the chat, whose verification sheet opens in place. <c>result</c> set to <c>mismatch</c> opens the sheet
/// at the mismatch stage.
/// </summary>
[Route("/verify/{Symbols}")]
public class VerifyPage : ComponentBase
{
    [Parameter]
    public string Symbols { get; set; } = string.Empty;

    [SupplyParameterFromQuery(Name = "result")]
    public string? Result { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    private bool _isLeft;

    protected override void OnParametersSet()
    {
        if (_isLeft)
        {
            return;
        }

        // Single use — the chat takes over; going back to /verify would only reopen the sheet.
        _isLeft = true;
        Navigation.NavigateTo(
            "/chat/" + Uri.EscapeDataString(Symbols) + "?verify=" + (Result == "mismatch" ? "mismatch" : "1"),
            replace: true);
    }
}
