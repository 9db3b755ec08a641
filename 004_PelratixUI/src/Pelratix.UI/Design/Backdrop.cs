using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Design;

/// <summary>
/// The decorative backdrop behind a screen, drawn in one of a few palettes and hidden from
/// assistive technology.
/// </summary>
public class Backdrop : ComponentBase
{
	private const string Scope = "b-nd7mzuho9p";

	/// <summary>Which palette this screen draws.</summary>
	[Parameter] public Design.BackdropKind Kind { get; set; }

	/// <summary>
	/// Any kind not listed, the default among them, draws the night palette. NightPlain adds
	/// "plain" on top of the same night class.
	/// </summary>
	private string KindClass =>
		Kind switch
		{
			Design.BackdropKind.NightPlain => "night plain",
			Design.BackdropKind.Moons => "moons",
			Design.BackdropKind.Wine => "wine",
			_ => "night",
		};

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "backdrop " + KindClass);
		builder.AddAttribute(2, "aria-hidden", "true");
		// Valueless attribute that the scoped stylesheet selects on, so these rules reach only
		// this element.
		builder.AddAttribute(3, Scope);
		builder.CloseElement();
	}
}
