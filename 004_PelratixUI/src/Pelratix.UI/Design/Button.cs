/*
 * Renders a pill-shaped button whose look comes from Kind and whose label is the child content.
 * ClickAsync keeps the component busy while the caller's OnClick runs and drops clicks that arrive
 * in that time or while IsDisabled is set. IsBusy joins the caller's IsLoading with that internal
 * flag, and the render reads it to show a spinner in place of the glyph and to set aria-busy and
 * aria-disabled.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Design;

public class Button : ComponentBase
{
	private const string Scope = "b-dvjt7e88f1";

	/// <summary>
	/// True only while an OnClick started here is being awaited.
	/// </summary>
	private bool _isRunning;

	[Parameter] public Design.ButtonKind Kind { get; set; }
	[Parameter] public Design.Glyph? Glyph { get; set; }

	[Parameter] public bool IsDisabled { get; set; }
	[Parameter] public bool IsLoading { get; set; }
	[Parameter] public bool IsSubmit { get; set; }
	[Parameter] public RenderFragment? ChildContent { get; set; }

	[Parameter] public EventCallback OnClick { get; set; }

	/// <summary>Anything else the caller passes, such as a test hook.</summary>
	[Parameter(CaptureUnmatchedValues = true)]
	public IReadOnlyDictionary<string, object>? Attributes { get; set; }

	private bool IsBusy => IsLoading || _isRunning;

	/// <summary>
	/// Any kind without its own case, Primary among them, gets "primary".
	/// </summary>
	private string KindClass =>
		Kind switch
		{
			Design.ButtonKind.Soft => "is-soft",
			Design.ButtonKind.Ghost => "is-ghost",
			Design.ButtonKind.Danger => "is-danger",
			Design.ButtonKind.GhostDanger => "is-ghost danger-text",
			_ => "primary",
		};

	private async Task ClickAsync()
	{
		// A second click during a slow callback returns here, so OnClick never runs twice at once.
		if (IsBusy || IsDisabled) return;
		_isRunning = true;
		try
		{
			await OnClick.InvokeAsync();
		}
		finally
		{
			// In finally, so a callback that throws still clears the busy state.
			_isRunning = false;
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "button");
		builder.AddAttribute(1, "type", IsSubmit ? "submit" : "button");
		builder.AddAttribute(2, "class", "pill " + KindClass);
		builder.AddAttribute(3, "disabled", IsDisabled);
		// A null value leaves the attribute out of the markup entirely.
		builder.AddAttribute(4, "aria-busy", IsBusy ? "true" : null);
		builder.AddAttribute(5, "aria-disabled", IsBusy ? "true" : null);
		// Later attributes win over earlier ones of the same name, so caller values can replace
		// type, class or the aria attributes, but not the onclick and scope attribute added after
		// them.
		builder.AddMultipleAttributes(6, Attributes);
		builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
		builder.AddAttribute(8, Scope);

		if (IsBusy)
		{
			// Raw markup does not get the scope attribute added for it, so the literal carries it
			// for the scoped styles.
			builder.AddMarkupContent(9, "<span class=\"spinner\" aria-hidden=\"true\" b-dvjt7e88f1></span>");
		}
		else if (Glyph is Design.Glyph glyph)
		{
			builder.OpenComponent<Icon>(10);
			builder.AddComponentParameter(11, "Glyph", glyph);
			builder.AddComponentParameter(12, "Size", 20);
			builder.CloseComponent();
		}

		builder.OpenElement(13, "span");
		builder.AddAttribute(14, "class", "label");
		builder.AddAttribute(15, Scope);
		builder.AddContent(16, ChildContent);
		builder.CloseElement();

		builder.CloseElement();
	}
}
