using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Design;

/// <summary>
/// A small box carrying an optional headline over its body, with an optional emblem at
/// its leading edge.
/// </summary>
public class Callout : ComponentBase
{
	private const string Scope = "b-4e6vaz6dy3";

	/// <summary>The emblem at its leading edge.</summary>
	[Parameter] public RenderFragment? Lead { get; set; }

	[Parameter] public string? Title { get; set; }
	[Parameter] public RenderFragment? ChildContent { get; set; }

	/// <summary>Announces the box as an alert; otherwise it carries no role.</summary>
	[Parameter] public bool IsAlert { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "callout");
		// A null role leaves the attribute off, so a plain callout is not announced.
		builder.AddAttribute(2, "role", IsAlert ? "alert" : null);
		builder.AddAttribute(3, Scope);
		// Lead sits outside the texts span, beside the title and body rather than above them.
		builder.AddContent(4, Lead);

		builder.AddMarkupContent(5, "\r\n    ");

		builder.OpenElement(6, "span");
		builder.AddAttribute(7, "class", "texts");
		builder.AddAttribute(8, Scope);

		// Only null drops the title. An empty string still renders an empty title span.
		if (Title != null)
		{
			builder.OpenElement(9, "span");
			builder.AddAttribute(10, "class", "title");
			builder.AddAttribute(11, Scope);
			builder.AddContent(12, Title);
			builder.CloseElement();
		}

		builder.OpenElement(13, "span");
		builder.AddAttribute(14, "class", "body");
		builder.AddAttribute(15, Scope);
		builder.AddContent(16, ChildContent);
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
	}
}
