/*
 * Collects a current passcode and a new code typed twice, then passes the current passcode and the
 * new code to the parent's OnSave callback, whose non-null reply is shown as the error. The fields
 * are cleared when the sheet goes from closed to open, and focus then moves to the first field. In
 * change mode no current passcode is required.
 */
using Pelratix.Client.Locking;
using Pelratix.Client.Sessions;
using Pelratix.UI.Entry;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Settings;

public partial class GuestSheet : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }

    [Parameter] public bool IsChanging { get; set; }
    [Parameter] public Func<string, string, Task<string?>>? OnSave { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Parameter] public EventCallback OnBack { get; set; }

    [Inject] private Session Session { get; set; } = null!;

    private bool HasBiometry => Session.Biometry != BiometryKind.None;

    private string Lead => HasBiometry
        ? Messages.Format(Messages.Guest.LeadWith, BiometryName.Of(Session.Biometry))
        : Messages.Guest.Lead;

    private string Hint => HasBiometry
        ? Messages.Format(Messages.Guest.HintWith, BiometryName.Of(Session.Biometry))
        : Messages.Guest.Hint;

    private string _passcode = string.Empty;
    private string _code = string.Empty;
    private string _again = string.Empty;

    private PasscodeDraft Draft => new(_code, _again);

    /// <summary>
    /// Outside change mode, a non-empty new code that exactly matches the typed current passcode
    /// (ordinal comparison) is refused.
    /// </summary>
    private bool IsOwn =>
        !IsChanging
        && _code.Length > 0
        && string.Equals(_code, _passcode, StringComparison.Ordinal);

    private readonly string _hintId = $"guest-hint-{Guid.NewGuid():N}";
    private readonly string _errorId = $"guest-error-{Guid.NewGuid():N}";

    /// <summary>
    /// In change mode an empty current passcode is allowed.
    /// </summary>
    private bool IsAcceptable =>
        Draft.IsAcceptable && !IsOwn && (IsChanging || _passcode.Length > 0);

    private string? _refusal;
    private bool _isSaving;
    private bool _wasOpen;
    private Glass.TextField? _own;
    private Glass.TextField? _its;

    /// <summary>
    /// A refusal from OnSave takes precedence over the mismatch message.
    /// </summary>
    private string? Error => _refusal ?? (Draft.IsMismatch ? Messages.Passcode.Mismatch : null);

    protected override void OnParametersSet()
    {
        // _wasOpen is only updated after rendering, so a parameter update while the sheet is
        // already open keeps the typed text.
        if (!IsOpen || _wasOpen)
        {
            return;
        }

        _passcode = string.Empty;
        _code = string.Empty;
        _again = string.Empty;
        _refusal = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var justOpened = IsOpen && !_wasOpen;
        _wasOpen = IsOpen;

        if (justOpened)
        {
            // In change mode focus goes to _its, otherwise to _own; nothing happens if that field
            // is not yet bound.
            if ((IsChanging ? _its : _own) is { } first)
            {
                await first.FocusAsync();
            }
        }
    }

    private void TypePasscode(string passcode)
    {
        _passcode = passcode;
        _refusal = null;
    }

    private void TypeCode(string code)
    {
        _code = code;
        _refusal = null;
    }

    private void TypeAgain(string again)
    {
        _again = again;
        _refusal = null;
    }

    private async Task SaveAsync()
    {
        // _isSaving blocks a second save while the first OnSave call is still awaited.
        if (!IsAcceptable || OnSave is null || _isSaving)
        {
            return;
        }

        _isSaving = true;
        try
        {
            _refusal = await OnSave(_passcode, _code);
        }
        finally
        {
            _isSaving = false;
        }

        // On a refusal only the current passcode is cleared, and the new code and its repeat keep
        // their text.
        if (_refusal is not null)
        {
            _passcode = string.Empty;
        }
    }
}
