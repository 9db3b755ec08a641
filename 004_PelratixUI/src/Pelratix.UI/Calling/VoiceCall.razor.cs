using System.Globalization;
using Pelratix.Client.Media;
using Pelratix.Core.Identities;
using Pelratix.UI.Contacts;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Calling;

/// <summary>
/// The screen of a voice call: its avatar centred, the call's transport above it
/// and the caller's name, the call state and the call's controls below.
/// </summary>
public partial class VoiceCall
{
    private Menu? _menu; // — the call's audio devices
    private ElementReference _audio; // — the element the menu opens against

    /// <summary>When true, the menu opens after the next render.</summary>
    private bool _isOpening;

    public sealed record ReadAloud(SafetyNumber Number, EventCallback OnMatch, EventCallback OnMismatch);

    [Parameter, EditorRequired] public required string Title { get; set; }
    [Parameter, EditorRequired] public required string Seed { get; set; }
    [Parameter, EditorRequired] public required string Transport { get; set; }
    [Parameter, EditorRequired] public required string Status { get; set; }
    [Parameter] public bool? IsVerified { get; set; }
    [Parameter] public bool IsWaiting { get; set; }
    [Parameter] public double Level { get; set; }
    [Parameter] public bool IsMuted { get; set; }
    [Parameter] public CallDevices Devices { get; set; } = CallDevices.None;
    [Parameter] public ReadAloud? Check { get; set; }
    [Parameter] public EventCallback OnVerify { get; set; }
    [Parameter] public EventCallback OnDevices { get; set; }
    [Parameter] public EventCallback<string> OnMicrophone { get; set; }
    [Parameter] public EventCallback<string> OnSpeaker { get; set; }
    [Parameter] public EventCallback OnMinimise { get; set; }
    [Parameter] public EventCallback OnMute { get; set; }
    [Parameter] public EventCallback OnEnd { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The devices only exist as elements after the render that opened them.
        if (!_isOpening || _menu is null)
        {
            return;
        }

        _isOpening = false;
        await _menu.OpenAsync(_audio);
    }

    /// <summary>
    /// Asks for the devices afresh, then opens the menu once they have rendered.
    /// </summary>
    private async Task OpenDevices()
    {
        await OnDevices.InvokeAsync();
        _isOpening = true;
        StateHasChanged();
    }

    private string LevelText => Math
        .Clamp(Level, 0, 0.6)
        .ToString("0.000", CultureInfo.InvariantCulture);
}
