using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Identities;
using Pelratix.UI.Glass;
using Pelratix.UI.Settings;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Entry;

[Route("/unlock")]
public partial class Unlock : IDisposable
{
    string _passcode = string.Empty;
    string? _error;
    bool _isTyping;
    bool _isOpening;
    bool _wasWaiting;

    // What the status line read at the last tick, so that a change to it is noticed on the next one.
    string? _shownStatus;
    System.Threading.ITimer? _ticker;

    // Held to focus the passcode field once it is shown.
    TextField? _field;

    [Inject] Session Session { get; set; } = null!;
    [Inject] NavigationManager Navigation { get; set; } = null!;
    [Inject] IHaptics Haptics { get; set; } = null!;
    [Inject] Appearance Appearance { get; set; } = null!;

    // How long the temporary wait still runs, as the session's clock counts; null once it has run out.
    System.TimeSpan? Waiting
    {
        get
        {
            if (Session.WaitingTemporaryExpiresAt is { } ends)
            {
                var remaining = ends - Session.Clock.GetUtcNow();
                if (remaining.Ticks > 0) return remaining;
            }
            return null;
        }
    }

    // What the status line says this minute.
    string Status
    {
        get
        {
            if (Waiting is { } remaining) return Messages.Format(Messages.Temporary.WaitsLocked, BurnerTime.Of(remaining));
            if (Session.WasTemporaryEnded) return Messages.Unlock.Locked + " · " + Messages.Temporary.Ended;
            return Messages.Unlock.Locked;
        }
    }

    string Seed => Session.Address?.Symbols ?? string.Empty;

    // Whether the passcode field is shown rather than the biometrics choice: when asked for, when biometrics
    // are not in use, or while a wait runs.
    bool IsTyping => _isTyping || !Session.UsesBiometrics || IsWaiting;

    // Whether a backoff after failed attempts is running, so that no passcode is taken until it ends.
    bool IsWaiting => Session.Wait is not null;

    string? Error
    {
        get
        {
            if (Session.Wait is { } remaining)
            {
                return Messages.Format(Messages.Unlock.Waiting, Times.Duration(remaining));
            }
            return _error;
        }
    }

    // The label the biometrics button reads, filled with the device's own name for it.
    string WithBiometrics => Messages.Format(Messages.Unlock.WithBiometrics, BiometryName.Of(Session.Biometry));

    // The figure the button bears, the device's own kind of biometric rather than one shape for both.
    string BiometryShape => Session.Biometry switch
    {
        Pelratix.Client.Locking.BiometryKind.FaceId =>
            "<path d=\"M3 7V5a2 2 0 0 1 2-2h2\" /> <path d=\"M17 3h2a2 2 0 0 1 2 2v2\" />"
          + " <path d=\"M21 17v2a2 2 0 0 1-2 2h-2\" /> <path d=\"M7 21H5a2 2 0 0 1-2-2v-2\" />"
          + " <path d=\"M8 14s1.5 2 4 2 4-2 4-2\" /> <path d=\"M9 9h.01\" /> <path d=\"M15 9h.01\" />",
        _ =>
            "<path d=\"M12 10a2 2 0 0 0-2 2c0 1.02-.1 2.51-.26 4\" />"
          + " <path d=\"M14 13.12c0 2.38 0 6.38-1 8.88\" />"
          + " <path d=\"M17.29 21.02c.12-.6.43-2.3.5-3.02\" />"
          + " <path d=\"M2 12a10 10 0 0 1 18-6\" />"
          + " <path d=\"M2 16h.01\" />"
          + " <path d=\"M21.8 16c.2-2 .131-5.354 0-6\" />"
          + " <path d=\"M5 19.5C5.5 18 6 15 6 12a6 6 0 0 1 .34-2\" />"
          + " <path d=\"M8.65 22c.21-.66.45-1.32.57-2\" />"
          + " <path d=\"M9 6.8a6 6 0 0 1 9 5.2v2\" />",
    };

    public void Dispose()
    {
        Session.Returned -= OnReturned;
        _ticker?.Dispose();
    }

    protected override void OnInitialized()
    {
        // At any other stage than unlocking the page goes back to the start rather than showing a screen that
        // no longer applies.
        if (Session.Stage != Stage.Locked)
        {
            Navigation.NavigateTo("/", replace: true);
            return;
        }

        // Ticks each second while the page is up. The tick runs on the timer's thread rather than the
        // renderer's, so it hops over before it reads a value the render is taken from, and the page is asked
        // to redraw only when something visible has changed.
        _ticker = Session.Clock.CreateTimer(
            _ => _ = InvokeAsync(Tick),
            null,
            System.TimeSpan.FromSeconds(1),
            System.TimeSpan.FromSeconds(1));

        // Coming back to the app offers the biometric prompt again.
        Session.Returned += OnReturned;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || Session.IsAway) return;

        // The biometric prompt is offered at once, rather than waiting for the button.
        await OfferBiometricsAsync();
    }

    async Task Tick()
    {
        var shown = Status;
        var hasNewStatus = _shownStatus is not null
                           && !string.Equals(shown, _shownStatus, System.StringComparison.Ordinal);
        _shownStatus = shown;
        if (hasNewStatus) await Appearance.FollowAsync();

        if (!IsWaiting && !_wasWaiting && !hasNewStatus) return;
        _wasWaiting = IsWaiting;
        StateHasChanged();
    }

    void OnReturned()
    {
        _ = InvokeAsync(OfferBiometricsAsync);
    }

    void Type(string passcode)
    {
        _passcode = passcode;
        _error = null;
    }

    async Task TypePasscodeAsync()
    {
        _isTyping = true;
        StateHasChanged();

        // The field is rendered on the next pass, and focusing it before then does nothing.
        await System.Threading.Tasks.Task.Yield();
        if (_field is not null) await _field.FocusAsync();
    }

    async Task OfferBiometricsAsync()
    {
        if (Session.Stage != Stage.Locked || !Session.UsesBiometrics || IsWaiting || _isOpening) return;
        await UnlockWithBiometricsAsync();
    }

    async Task UnlockAsync()
    {
        if (_passcode.Length == 0 || IsWaiting || _isOpening) return;
        _isOpening = true;
        Unlocking result;
        try
        {
            result = await Session.UnlockAsync(_passcode, CancellationToken.None);
        }
        finally
        {
            _isOpening = false;
        }
        Show(result);
    }

    async Task UnlockWithBiometricsAsync()
    {
        if (_isOpening) return;
        _isOpening = true;
        Unlocking result;
        try
        {
            result = await Session.UnlockWithBiometricsAsync(CancellationToken.None);
        }
        finally
        {
            _isOpening = false;
        }

        // When biometrics are no longer in use, the passcode field is shown and says why it is there.
        if (result == Unlocking.Cancelled && !Session.UsesBiometrics)
        {
            _isTyping = true;
            _error = Messages.Unlock.BiometricsDropped;
        }

        Show(result);
    }

    void Show(Unlocking result)
    {
        switch (result)
        {
            case Unlocking.Opened:
                Navigation.NavigateTo("/chats", replace: true);
                return;
            case Unlocking.Erased:
                Navigation.NavigateTo("/welcome", replace: true);
                return;
            case Unlocking.WrongPasscode:
                Haptics.Play(Haptic.Error);
                _error = Session.AttemptsBeforeErase is { } attempts
                    ? Messages.Unlock.Wrong + " " + Messages.Format(Messages.Unlock.AttemptsLeft, attempts)
                    : Messages.Unlock.Wrong;
                break;
        }

        if (IsWaiting) _passcode = string.Empty;
        StateHasChanged();
    }
}
