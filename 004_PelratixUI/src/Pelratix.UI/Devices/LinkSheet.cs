/*
 * Runs the confirming half of device linking inside a Sheet. When IsOpen turns true it starts an
 * exchange through Session that produces the link code to compare, showing a status note while
 * waiting and a warning if the exchange is refused. The user then confirms with a passcode or
 * biometrics, and FinishAsync links the scanned invitation only if that confirmation succeeded and
 * both a code and an invitation are present. Success or cancelling reports through OnDone; a
 * failed link clears the passcode and shows an error under the field. The token source in
 * _exchange is shared by ExchangeAsync, CancelAsync and Dispose.
 */
using Pelratix.Client.Locking;
using Pelratix.Core.Linking;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelratix.UI.Design;
using Button = Pelratix.UI.Design.Button;
using TextField = Pelratix.UI.Design.TextField;
using Pelratix.Client.Sessions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pelratix.UI.Devices;

/// <summary>
/// The second half of linking: the new device's confirmation code to compare, and the
/// passcode or biometrics that confirm the link.
/// </summary>
public class LinkSheet : ComponentBase, IDisposable
{
	private const string Scope = "b-zynjn3zzdv";

	/// <summary>
	/// The exchange token cancels itself after this long, ending an exchange that has not finished.
	/// </summary>
	private static readonly TimeSpan Validity = TimeSpan.FromMinutes(5);

	private CancellationTokenSource? _exchange;
    private string? _error;

    // Exchanging and failing read differently: a failed exchange shows a warning note,
    // one still running shows a status note.
    private bool _isRefused;

	/// <summary>A pending request is open for this tab; opening it runs the exchange.</summary>
	[Parameter] public bool IsOpen { get; set; }

	/// <summary>The companion closed: the sheet shut, or the flow was abandoned mid-way.</summary>
	[Parameter] public EventCallback OnDone { get; set; }

	[Inject] private Session Session { get; set; } = null!;
    
    /// <summary>
    /// Biometrics with a named kind gets a label naming it, other biometrics a generic one, and no
    /// biometrics the passcode wording.
    /// </summary>
    private string ConfirmLabel => Session.UsesBiometrics
                    ? Session.Biometry is BiometryKind.FaceId or BiometryKind.TouchId or BiometryKind.WindowsHello
                        ? Messages.Format(Messages.Devices.ConfirmWith, Words.BiometryName.Of(Session.Biometry))
                        : Messages.Devices.ConfirmWithBiometrics
                    : Messages.Protection.BiometricsConfirm;

    private string _passcode = string.Empty;

    // A reopen should fetch again; a code already showing stays until the fetch replaces it.
    private bool _wasOpen;

	public void Dispose()
    {
		GC.SuppressFinalize(this);
		_exchange?.Cancel();
		_exchange?.Dispose();
		_exchange = null; // A sheet still open when the page goes is closed after this, and cancels again.
	}

	protected override void OnParametersSet()
    {
		// Fires only on the closed-to-open change, so repeated parameter updates while open start
		// no extra exchange; the task is not awaited.
		if (IsOpen && !_wasOpen) _ = ExchangeAsync();
        _wasOpen = IsOpen;
	}

    /// <summary>
    /// Any edit clears the last error, so the message stays only until the user types again.
    /// </summary>
    private void Type(string passcode)
    {
		_passcode = passcode;
		_error = null;
	}

	private async Task ExchangeAsync()
    {
		// A previous exchange still running is cancelled before its source is replaced.
		_exchange?.Cancel();
		_exchange?.Dispose();
		_exchange = new CancellationTokenSource(Validity);

		_isRefused = false;
        bool isReached;
        try
        {
            isReached = await Session.ExchangeLinkCodeAsync(_exchange.Token);
        }
        catch (Exception reason) when (reason is not OperationCanceledException)
        {
            isReached = false;
        }
		// Marked refused only while the sheet is still open.
		_isRefused = !isReached
            && IsOpen;
		// Marshals the re-render onto the renderer's context, since this continuation may run
		// outside it.
		await InvokeAsync(StateHasChanged);
	}

	private async Task LinkAsync()
    {
		// An empty passcode, such as pressing enter on a blank field, does nothing.
		if (_passcode.Length == 0) return;

		bool isConfirmed = await Session.ConfirmsAsync(_passcode, CancellationToken.None);
		await FinishAsync(isConfirmed);
	}

    private async Task LinkWithBiometricsAsync()
    {
        bool isConfirmed = await Session.ConfirmWithBiometricsAsync(CancellationToken.None);
        await FinishAsync(isConfirmed);
    }

    private async Task FinishAsync(bool isConfirmed)
    {
		LinkInvitation? invitation = Session.Scanned;
        bool isCodeDisplayed = Session.LinkCode != null;
        bool isInvitationReached = invitation != null;
        // All three must hold; thanks to short-circuiting, LinkAsync is only called when they do,
        // and the null-forgiving use of invitation rests on that.
        bool canBeSent = isConfirmed
            && isInvitationReached
            && isCodeDisplayed;
        bool isLinked = canBeSent
            && await Session.LinkAsync(invitation!, CancellationToken.None);

		// Cleared on both outcomes, so a retry needs the passcode typed again.
		_passcode = string.Empty;
		if (isLinked == false)
        {
            _error = Messages.Devices.Failed;
            return;
        }
		await OnDone.InvokeAsync();
	}

    private Task CancelAsync()
    {
		// Only cancels; the source is disposed by the next exchange or by Dispose.
		_exchange?.Cancel();
		return OnDone.InvokeAsync();
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<Sheet>(0);
		builder.AddComponentParameter(1, "IsOpen", IsOpen);
		builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, CancelAsync));
		builder.AddComponentParameter(3, "Title", Messages.Devices.ConfirmTitle);
		builder.AddComponentParameter(4, "Description", Messages.Devices.ConfirmLead);
		builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderContent);
		// Sequence numbers continue from RenderContent's 6 to 52, keeping them distinct across
		// fragments.
		builder.AddAttribute(53, "Actions", (RenderFragment)RenderActions);
		builder.CloseComponent();
	}

	private void RenderContent(RenderTreeBuilder content)
	{
		content.OpenElement(6, "div");
		content.AddAttribute(7, "class", "compare");
		content.AddAttribute(8, Scope);

		content.OpenElement(9, "span");
		content.AddAttribute(10, "class", "compare-label");
		content.AddAttribute(11, Scope);
		content.AddContent(12, Messages.Devices.CompareCode);
		content.CloseElement();

		// Three states in order: the code once known, a refusal warning, otherwise the exchanging
		// note.
		string? code = Session.LinkCode;
		if (code != null)
		{
			content.OpenElement(13, "span");
			content.AddAttribute(14, "class", "code");
			content.AddAttribute(15, "aria-live", "polite");
			content.AddAttribute(16, Scope);
			content.AddContent(17, code);
			content.CloseElement();
		}
		else if (_isRefused)
		{
			content.OpenElement(18, "span");
			content.AddAttribute(19, "class", "code-note is-warn");
			content.AddAttribute(20, "role", "alert");
			content.AddAttribute(21, Scope);
			content.AddContent(22, Messages.Devices.CodeFailed);
			content.CloseElement();
		}
		else
		{
			content.OpenElement(23, "span");
			content.AddAttribute(24, "class", "code-note");
			content.AddAttribute(25, "role", "status");
			content.AddAttribute(26, Scope);
			content.AddContent(27, Messages.Devices.Exchanging);
			content.CloseElement();
		}
		content.CloseElement();

		content.AddMarkupContent(28, "\r\n        ");

		content.OpenElement(29, "form");
		content.AddAttribute(30, "class", "confirm");
		content.AddAttribute(31, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, LinkAsync));
		// Stops the browser's own form submission so only LinkAsync handles it.
		content.AddEventPreventDefaultAttribute(32, "onsubmit", true);
		content.AddAttribute(33, Scope);

		content.OpenComponent<TextField>(34);
		content.AddComponentParameter(35, "Label", ConfirmLabel);
		content.AddComponentParameter(36, "Placeholder", Messages.Passcode.Label);
		content.AddComponentParameter(37, "IsSecret", true);
		content.AddComponentParameter(38, "Value", _passcode);
		content.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<string>(this, Type));
		content.AddComponentParameter(40, "EnterKey", "go");
		content.AddComponentParameter(41, "MaxLength", 128);
		content.AddComponentParameter(42, "Error", _error);
		content.AddAttribute(43, "Trailing", (RenderFragment)RenderBiometricsButton);
		content.CloseComponent();

		content.CloseElement();
	}

	private void RenderBiometricsButton(RenderTreeBuilder trailing)
	{
		// Without biometrics the field gets no trailing button.
		if (!Session.UsesBiometrics) return;

		trailing.OpenElement(44, "button");
		trailing.AddAttribute(45, "type", "button");
		trailing.AddAttribute(46, "class", "biometrics");
		trailing.AddAttribute(47, "aria-label", Words.BiometryName.Of(Session.Biometry));
		trailing.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LinkWithBiometricsAsync));
		trailing.AddAttribute(49, Scope);

		trailing.OpenComponent<Icon>(50);
		// The FaceId glyph is used for every biometry kind; the aria-label names the actual one.
		trailing.AddComponentParameter(51, "Glyph", Glyph.FaceId);
		trailing.AddComponentParameter(52, "Size", 24);
		trailing.CloseComponent();

		trailing.CloseElement();
	}

	private void RenderActions(RenderTreeBuilder actions)
	{
		actions.OpenComponent<Button>(54);
		actions.AddComponentParameter(55, "Glyph", (Glyph?)Glyph.Link);
		// Confirming needs both a displayed code and a typed passcode, matching the checks in
		// LinkAsync and FinishAsync.
		actions.AddComponentParameter(56, "IsDisabled", Session.LinkCode == null || _passcode.Length == 0);
		actions.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create(this, LinkAsync));
		actions.AddAttribute(58, "ChildContent", (RenderFragment)(label => label.AddContent(59, Messages.Devices.Confirm)));
		actions.CloseComponent();

		actions.AddMarkupContent(60, "\r\n        ");

		actions.OpenComponent<Button>(61);
		actions.AddComponentParameter(62, "Kind", ButtonKind.Ghost);
		// The code-differs choice cancels exactly as closing the sheet does.
		actions.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create(this, CancelAsync));
		actions.AddAttribute(64, "ChildContent", (RenderFragment)(label => label.AddContent(65, Messages.Devices.CodeDiffers)));
		actions.CloseComponent();
	}
}
