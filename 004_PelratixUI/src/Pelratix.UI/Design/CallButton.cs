/*
 * Renders one call-screen control as a button holding a disc with a 28-pixel icon and a text label
 * below it. The danger and solid flags pick its class, and IsOn, when set, becomes aria-pressed so
 * the control reads as a toggle. A click runs OnClick once at a time, is ignored while disabled,
 * and marks the button aria-busy until the callback finishes.
 */
using Pelratix.Client.Locking;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Design;

/// <summary>
/// A control on the call screen: a round disc carrying its glyph, with a label beneath.
/// </summary>
public class CallButton : ComponentBase
{
	private const string Scope = "b-7xwrwj3pep";

	private bool _isRunning;

	[Parameter, EditorRequired] public required Design.Glyph Glyph { get; set; }
	[Parameter, EditorRequired] public required string Label { get; set; }
	[Parameter] public bool IsSolid { get; set; }
	[Parameter] public bool IsDanger { get; set; }

	/// <summary>Set for a toggle; left null for one that does not stay on.</summary>
	[Parameter] public bool? IsOn { get; set; }

	[Parameter] public bool IsDisabled { get; set; }
	[Parameter] public EventCallback OnClick { get; set; }

	/// <summary>
	/// Danger wins when both flags are set; with neither, the result is null and the class list is
	/// just "call-control ".
	/// </summary>
	private string KindClass =>
		IsDanger ? "is-danger"
		: IsSolid ? "is-solid"
		: null;

	private async Task ClickAsync()
	{
		// Unlike Button, there is no caller-side loading flag; only a click still running or
		// IsDisabled stops this one.
		if (_isRunning || IsDisabled) return;

		_isRunning = true;
		try
		{
			await OnClick.InvokeAsync();
		}
		finally
		{
			// Cleared in finally so a failing callback does not leave the control stuck busy.
			_isRunning = false;
		}
	}

	// A button that does not toggle leaves aria-pressed off altogether.
	private string Pressed => IsOn switch
	{
		true => "true",
		false => "false",
		null => null,
	};

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "button");
		builder.AddAttribute(1, "type", "button");
		builder.AddAttribute(2, "class", "call-control " + KindClass);
		builder.AddAttribute(3, "disabled", IsDisabled);
		builder.AddAttribute(4, "aria-pressed", Pressed);
		// Shown only while this component's own click is awaited; null leaves the attribute off.
		builder.AddAttribute(5, "aria-busy", _isRunning ? "true" : null);
		builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
		builder.AddAttribute(7, Scope);

		builder.OpenElement(8, "span");
		builder.AddAttribute(9, "class", "disc");
		builder.AddAttribute(10, Scope);
		builder.OpenComponent<Icon>(11);
		builder.AddComponentParameter(12, "Glyph", Glyph);
		builder.AddComponentParameter(13, "Size", 28);
		builder.CloseComponent();
		builder.CloseElement();

		// Whitespace between disc and label, matching what markup with a line break between them
		// would produce.
		builder.AddMarkupContent(14, "\r\n    ");

		builder.OpenElement(15, "span");
		builder.AddAttribute(16, "class", "label");
		builder.AddAttribute(17, Scope);
		builder.AddContent(18, Label);
		builder.CloseElement();

		builder.CloseElement();
	}
}
