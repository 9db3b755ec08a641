/*
 * Renders a banner div holding an icon, a caption span with the child content and an optional
 * action fragment, switching its class and ARIA role on the warning flag.
 */
using Pelratix.Client.Locking;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Design;

public class Banner : ComponentBase
{
	private const string Scope = "b-eqdxnssr14";

	[Parameter] public Design.Glyph Glyph { get; set; } = Design.Glyph.Clock;
	[Parameter] public bool IsWarning { get; set; }
	[Parameter] public RenderFragment? ChildContent { get; set; }
	[Parameter] public RenderFragment? Action { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "note-banner " + (IsWarning ? "warn" : null));
		// Warnings get role alert, which screen readers announce at once; other banners use the
		// polite status role.
		builder.AddAttribute(2, "role", IsWarning ? "alert" : "status");
		// This valueless attribute goes only on the div and span, so styles keyed to it skip Icon
		// and Action markup.
		builder.AddAttribute(3, Scope);

		builder.OpenComponent<Icon>(4);
		builder.AddComponentParameter(5, "Glyph", Glyph);
		builder.AddComponentParameter(6, "Size", 20);
		builder.CloseComponent();

		builder.AddMarkupContent(7, "\r\n    ");

		builder.OpenElement(8, "span");
		builder.AddAttribute(9, "class", "caption-text");
		builder.AddAttribute(10, Scope);
		builder.AddContent(11, ChildContent);
		builder.CloseElement();

		builder.AddMarkupContent(12, "\r\n    ");
		// Action renders last inside the banner, after the caption.
		builder.AddContent(13, Action);

		builder.CloseElement();
	}
}
