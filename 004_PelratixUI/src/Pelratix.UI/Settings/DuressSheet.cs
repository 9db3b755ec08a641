/*
 * Collects a decoy passcode in two secret fields inside a dialog sheet and hands it to OnSave.
 * Opening is detected as an edge. OnParametersSet clears the fields while _wasOpen is still false,
 * and OnAfterRenderAsync then sets _wasOpen and focuses the first field. The two fields are
 * compared through PasscodeDraft, which controls the Save button. OnSave's answer becomes
 * _refusal, which is shown in preference to a mismatch until the user types again.
 */
using Pelratix.UI.Entry;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Settings;

/// <summary>
/// Sets or changes the decoy passcode.
/// </summary>
public class DuressSheet : ComponentBase
{
	/// <summary>
	/// Captured by reference during render, so it stays null until the first render that builds the
	/// fields.
	/// </summary>
	private TextField? _field;
	private string _code = string.Empty;
	private string _again = string.Empty;
	private string? _refusal;
	private bool _wasOpen;
	/// <summary>
	/// A Guid suffix makes each instance's ids unique, so aria references can't land on another
	/// sheet's elements on the same page.
	/// </summary>
	private readonly string _hintId = $"duress-hint-{Guid.NewGuid():N}";
	private readonly string _errorId = $"duress-error-{Guid.NewGuid():N}";

	/// <summary>Open or shut.</summary>
	[Parameter]
	public bool IsOpen { get; set; }

	/// <summary>Saves the passcode; returns why it was refused, or <c>null</c> when it was accepted.</summary>
	[Parameter]
	public Func<string, Task<string?>>? OnSave { get; set; }

	/// <summary>Closes without saving.</summary>
	[Parameter]
	public EventCallback OnClose { get; set; }

	/// <summary>Shows a Back button that returns to the screen this sheet replaced.</summary>
	[Parameter]
	public bool CanGoBack { get; set; }

	/// <summary>Returns to the screen this sheet replaced.</summary>
	[Parameter]
	public EventCallback OnBack { get; set; }

	/// <summary>The two boxes, compared.</summary>
	private PasscodeDraft Draft => new(_code, _again);

	/// <summary>
	/// What the user is shown, if anything: the store's refusal, or otherwise the
	/// fact that the two boxes differ. Typing clears the refusal, via
	/// <see cref="TypeCode"/> and <see cref="TypeAgain"/>.
	/// </summary>
	private string? Error => _refusal
	                         ?? (Draft.IsMismatch ? Messages.Passcode.Mismatch : null);

	/// <inheritdoc />
	protected override void OnParametersSet()
	{
		// The fields are reset only on the first parameter set after a closed-to-open change.
		// Later parameter updates while open keep what the user typed, because _wasOpen is already
		// true by then.
		if (!IsOpen || _wasOpen)
			return;

		_code = string.Empty;
		_again = string.Empty;
		_refusal = null;
	}

	/// <inheritdoc />
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// _wasOpen changes only here, after rendering. A close sets it back to false, so the next
		// open clears and refocuses again.
		var justOpened = IsOpen && !_wasOpen;
		_wasOpen = IsOpen;

		if (justOpened && _field is not null)
			await _field.FocusAsync();
	}

	/// <inheritdoc />
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<Dialog>(0);
		builder.AddComponentParameter(1, "IsOpen", IsOpen);
		builder.AddComponentParameter(2, "IsWide", true);
		builder.AddComponentParameter(3, "IsSheet", true);
		builder.AddComponentParameter(4, "Title", Messages.Protection.Duress);
		builder.AddComponentParameter(5, "CloseLabel", Messages.Common.Close);
		builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, OnClose));
		// A null label leaves the sheet without a Back control. In that case BuildAction adds
		// nothing either.
		builder.AddComponentParameter(7, "BackLabel", CanGoBack ? Messages.Common.Back : null);
		builder.AddComponentParameter(8, "OnBack", EventCallback.Factory.Create(this, OnBack));
		builder.AddAttribute(9, "Action", (RenderFragment)BuildAction);
		// Sequence 15 follows the numbers 10 to 14 used inside BuildAction.
		builder.AddAttribute(15, "ChildContent", (RenderFragment)BuildBody);
		builder.CloseComponent();
	}

	private void BuildAction(RenderTreeBuilder builder)
	{
		// The extra close button appears only alongside Back.
		if (!CanGoBack)
			return;

		builder.OpenComponent<RoundButton>(10);
		builder.AddComponentParameter(11, "Shape", "<path d=\"M18 6 6 18\" /> <path d=\"m6 6 12 12\" />");
		builder.AddComponentParameter(12, "Label", Messages.Common.Close);
		builder.AddComponentParameter(13, "IsSmall", true);
		builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
		builder.CloseComponent();
	}

	private void BuildBody(RenderTreeBuilder builder)
	{
		builder.OpenElement(16, "div");
		builder.AddAttribute(17, "class", "flex flex-col gap-1");
		builder.OpenElement(18, "p");
		builder.AddAttribute(19, "class", "m-0 text-message text-label");
		builder.AddContent(20, Messages.Protection.DuressLead);
		builder.CloseElement();
		builder.AddMarkupContent(21, "\r\n            ");
		builder.OpenElement(22, "p");
		builder.AddAttribute(23, "class", "m-0 text-body text-warning");
		builder.AddAttribute(24, "role", "note");
		builder.AddContent(25, Messages.Protection.DuressWarning);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(26, "\r\n        ");

		builder.OpenElement(27, "div");
		builder.AddAttribute(28, "class", "flex flex-col gap-3");

		builder.OpenComponent<TextField>(29);
		builder.AddComponentParameter(30, "Label", Messages.Protection.Duress);
		builder.AddComponentParameter(31, "IsSecret", true);
		builder.AddComponentParameter(32, "Value", _code);
		builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, TypeCode));
		builder.AddComponentParameter(34, "MaxLength", 128);
		builder.AddComponentParameter(35, "EnterKey", "next");
		builder.AddComponentParameter(36, "DescribedBy", _hintId);
		builder.AddComponentReferenceCapture(37, field => _field = (TextField)field);
		builder.CloseComponent();
		builder.AddMarkupContent(38, "\r\n            ");

		builder.OpenElement(39, "p");
		builder.AddAttribute(40, "class", "m-0 text-callout text-label-secondary");
		builder.AddAttribute(41, "id", _hintId);
		builder.AddContent(42, Messages.Protection.DuressMinimum);
		builder.CloseElement();
		builder.AddMarkupContent(43, "\r\n            ");

		builder.OpenComponent<TextField>(44);
		builder.AddComponentParameter(45, "Label", Messages.Passcode.Repeat);
		builder.AddComponentParameter(46, "Placeholder", Messages.Protection.DuressRepeat);
		builder.AddComponentParameter(47, "IsSecret", true);
		builder.AddComponentParameter(48, "Value", _again);
		builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, TypeAgain));
		builder.AddComponentParameter(50, "IsInvalid", Error is not null);
		// The second field points at the error paragraph only when that paragraph is rendered, so
		// the reference never names a missing element.
		builder.AddComponentParameter(51, "DescribedBy", Error is null ? null : _errorId);
		builder.AddComponentParameter(52, "MaxLength", 128);
		builder.AddComponentParameter(53, "EnterKey", "done");
		builder.AddComponentParameter(54, "OnSubmit", EventCallback.Factory.Create(this, SaveAsync));
		builder.CloseComponent();

		// Error is read again here. If a refusal is present it wins, so the user sees the store's
		// reason and not the mismatch note.
		if (Error is { } error)
		{
			builder.OpenElement(55, "p");
			builder.AddAttribute(56, "class", "m-0 text-body text-danger");
			builder.AddAttribute(57, "id", _errorId);
			builder.AddAttribute(58, "role", "alert");
			builder.AddContent(59, error);
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.AddMarkupContent(60, "\r\n        ");

		builder.OpenElement(61, "div");
		builder.AddAttribute(62, "class", "mt-1");
		builder.OpenComponent<Button>(63);
		builder.AddComponentParameter(64, "Tone", ButtonTone.Primary);
		builder.AddComponentParameter(65, "IsMedium", true);
		builder.AddComponentParameter(66, "IsWide", true);
		// The button stays disabled until PasscodeDraft accepts the two entries.
		builder.AddComponentParameter(67, "IsDisabled", !Draft.IsAcceptable);
		builder.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
		builder.AddAttribute(69, "ChildContent", (RenderFragment)(label => label.AddContent(70, Messages.Protection.DuressSave)));
		builder.CloseComponent();
		builder.CloseElement();
	}

	private void TypeCode(string code)
	{
		_code = code;
		// Typing clears a stale refusal, so Error goes back to comparing the two fields.
		_refusal = null;
	}

	private void TypeAgain(string again)
	{
		_again = again;
		_refusal = null;
	}

	private async Task SaveAsync()
	{
		// Pressing Enter in the second field reaches this method without the disabled button, so
		// the acceptability check is repeated here.
		if (!Draft.IsAcceptable || OnSave is null)
			return;

		// A null result means the passcode was accepted and leaves no error. The sheet does not
		// close itself here.
		_refusal = await OnSave(_code);
	}
}
