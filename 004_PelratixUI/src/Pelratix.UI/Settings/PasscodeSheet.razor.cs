using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Settings;

/// <summary>
/// A question that the passcode answers: biometrics on, the duress or guest passcode changed or removed, erasing
/// turned off, everything erased. The answers return why they were refused, or <c>null</c> when they were taken.
/// </summary>
public partial class PasscodeSheet : ComponentBase
{
    private readonly string _errorId = $"passcode-error-{Guid.NewGuid():N}";
    private string _passcode = string.Empty;
    private string? _error;
    private bool _isBusy;
    private bool _wasOpen;
    private Glass.TextField? _field;

    [Parameter] public bool IsOpen { get; set; }

    [Parameter] public string Title { get; set; } = "";

    /// <summary>A heading above the field, when the title alone does not say it.</summary>
    [Parameter] public string? Heading { get; set; }

    [Parameter] public string? Description { get; set; }

    /// <summary>The label of the answer.</summary>
    [Parameter] public string Confirm { get; set; } = "";

    /// <summary>Whether the answer destroys something.</summary>
    [Parameter] public bool IsDanger { get; set; }

    /// <summary>Whether the passcode is asked for; a burner, which has none, answers without it.</summary>
    [Parameter] public bool AsksPasscode { get; set; } = true;

    [Parameter] public Func<string, Task<string?>>? OnConfirm { get; set; }

    /// <summary>The label of a second answer, if there is one.</summary>
    [Parameter] public string? Secondary { get; set; }

    [Parameter] public bool IsSecondaryDanger { get; set; }

    [Parameter] public Func<string, Task<string?>>? OnSecondary { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    private bool IsBlank => AsksPasscode && _passcode.Length == 0;

    protected override void OnParametersSet()
    {
        if (!IsOpen || _wasOpen)
        {
            return;
        }

        _passcode = string.Empty;
        _error = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var justOpened = IsOpen && !_wasOpen;
        _wasOpen = IsOpen;

        if (justOpened && _field is not null)
        {
            await _field.FocusAsync();
        }
    }

    private void Type(string passcode)
    {
        _passcode = passcode;
        _error = null;
    }

    /// <summary>Hands the passcode to the answer; a refusal is shown under the field, which is emptied for another try.</summary>
    private async Task AnswerAsync(Func<string, Task<string?>>? answer)
    {
        if (answer is null || IsBlank || _isBusy)
        {
            return;
        }

        _isBusy = true;
        try
        {
            _error = await answer(_passcode);
        }
        finally
        {
            _isBusy = false;
        }

        if (_error is not null)
        {
            _passcode = string.Empty;
        }
    }
}
