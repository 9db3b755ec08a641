using System;
using System.Threading;
using System.Threading.Tasks;
using Pelratix.Client.Sessions;
using Pelratix.Client.Relay;
using Pelratix.Core.Linking;
using Pelratix.Transport;
using Pelratix.UI.Entry;
using Pelratix.UI.Glass;
using Pelratix.UI.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Devices;

/// <summary>The device that already has the library pairs another one through this invitation.</summary>
public partial class LinkPage : ComponentBase, IDisposable
{
    private static readonly TimeSpan Validity = TimeSpan.FromMinutes(5);

    private const string Placeholder = "— — —";

    private string? _error;
    private bool _isExpired;
    private bool _isChangingRelay;
    private CancellationTokenSource? _waiting;
    private CancellationTokenSource? _probing;
    private LinkInvitation? _invitation;
    private string _typed = DefaultRelay.Address;
    private bool _isDisposed;
    private bool _isCopied;

    private string? Invitation => _isExpired ? null : _invitation?.Encode();

    [Inject]
    private Session Session { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    [Inject]
    private HostKind Host { get; set; } = null!;

    [Inject]
    private WindowSize WindowSize { get; set; } = null!;

    // The whole flow sits on one column here, so the steps stand above the address and the
    // invitation leads with the app rather than asking which phone it is used on.
    private bool IsInviting => Host.IsLinkedOnly && WindowSize.IsPhone;

    /// <summary>The steps the pairing takes, in the order it takes them.</summary>
    private (int Step, string Text)[] Steps => IsInviting
        ? [(1, Messages.Devices.InviteStep1), (2, Messages.Devices.InviteStep2), (3, Messages.Devices.InviteStep3)]
        : [(1, Messages.Devices.Step1), (2, Messages.Devices.Step2), (3, Messages.Devices.Step3)];

    /// <summary>Lets the holder of the library hand the pairing to the application on its phone.</summary>
    private async Task CopyAsync()
    {
        await Script.InvokeVoidAsync("pelratix.copy", Invitation);
        _isCopied = true;
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);

        _isDisposed = true;
        Session.Changed -= OnChanged;
        _probing?.Cancel();
        _waiting?.Cancel();
        _waiting?.Dispose();
    }

    protected override void OnInitialized()
    {
        // This page answers a device that has a library to share. Anywhere else there is nothing
        // to pair with, so it sends the visitor back where the next step actually is.
        if (Session.Stage is not (Stage.Welcome or Stage.Linking))
        {
            Navigation.NavigateTo("/", forceLoad: false, replace: true);
            return;
        }

        _typed = Session.Relay?.Address.ToString().TrimEnd('/') ?? DefaultRelay.Address;
        Session.Changed += OnChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && Session.Stage is Stage.Welcome or Stage.Linking)
            await ShowAsync();
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task ShowAsync()
    {
        _error = null;

        var endpoint = RelayEndpoint.FromTyped(_typed);
        if (endpoint is null)
        {
            _error = Messages.Server.Malformed;
            _isChangingRelay = true;
            return;
        }

        // The same round trip the welcome screen would have made while waiting for this approval,
        // run here instead so this screen never shows a code the server was going to refuse.
        var outcome = await ProbeAsync(endpoint);
        if (outcome is null || _isDisposed)
            return;

        if (!outcome.IsSuccess)
        {
            _error = outcome.Failure == RelayFailure.OtherProtocol ? Messages.Server.OtherProtocol : Messages.Server.Unreachable;
            _isChangingRelay = true;
            StateHasChanged();
            return;
        }

        var name = await Script.InvokeAsync<string>("pelratix.deviceName");
        if (_isDisposed)
            return;

        _invitation = await Session.BeginLinkingAsync(endpoint, name);
        _isExpired = false;
        _isCopied = false;
        _isChangingRelay = false;

        _waiting?.Cancel();
        _waiting?.Dispose();
        _waiting = new CancellationTokenSource(Validity);
        _ = WaitAsync(_waiting);

        StateHasChanged();
    }

    /// <summary>Asks the address its question and waits for it to answer, the way the welcome screen would have done for this invitation.</summary>
    private async Task<RelayOutcome?> ProbeAsync(RelayEndpoint endpoint)
    {
        _probing?.Cancel();

        using var probing = new CancellationTokenSource(ServerCheck.Patience);
        _probing = probing;

        RelayOutcome outcome;
        try
        {
            outcome = await Session.ProbeAsync(endpoint, probing.Token);
        }
        catch (OperationCanceledException)
        {
            // A relay that stays silent past the patience counts as one that cannot be reached.
            outcome = RelayOutcome.Failed(RelayFailure.Unreachable);
        }

        // Only the newest probe has anything left to report.
        if (!ReferenceEquals(_probing, probing))
            return null;

        _probing = null;
        return outcome;
    }

    /// <summary>Waits for the approval that never arrives when nobody reads the code out.</summary>
    private async Task WaitAsync(CancellationTokenSource waiting)
    {
        try
        {
            var isLinked = await Session.AwaitLinkAsync(waiting.Token);

            await InvokeAsync(() =>
            {
                if (_isDisposed || !ReferenceEquals(waiting, _waiting))
                    return;

                if (isLinked)
                    Navigation.NavigateTo("/passcode", forceLoad: false, replace: true);
                else
                {
                    _isExpired = true;
                    StateHasChanged();
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Cancelled on purpose: a new code was asked for, the device decided, or the page went.
        }
        catch (Exception exception)
        {
            await DispatchExceptionAsync(exception);
        }
    }

    private void Cancel()
    {
        _waiting?.Cancel();
        Navigation.NavigateTo("/welcome", forceLoad: false, replace: false);
    }
}
