using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Settings;

/// <summary>
/// A question that the passcode answers: biometrics on, the duress or guest passcode changed or removed, erasing
/// turned off, everything erased. The answers return why they were refused, or <c>null</c> when they were taken.
/// </summary>
public partial class PasscodeSheet : ComponentBase
{
    private string _passcode = string.Empty;
    private string? _error;
    private bool _wasOpen;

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
        if (IsOpen && !_wasOpen)
        {
            _passcode = string.Empty;
            _error = null;
        }
        _wasOpen = IsOpen;
    }

    private void Type(string passcode)
    {
        _passcode = passcode;
        _error = null;
    }

    private async Task AnswerAsync(Func<string, Task<string?>>? answer)
    {
        if (answer is null || IsBlank) return;
        _error = await answer(_passcode);
    }
}
