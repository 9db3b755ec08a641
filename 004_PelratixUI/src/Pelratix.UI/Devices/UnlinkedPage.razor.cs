/*
 * Renders the page reached at /unlinked for a deactivated account, inside the Water surround. One
 * value from the injected HostKind, IsLinkedOnly, picks between a globe and a laptop icon and
 * between the browser and device wording of the title and lead. A single wide primary button sends
 * the user to /link to start linking again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelratix.UI.Glass;
using Pelratix.Client.Sessions;

namespace Pelratix.UI.Devices;

/// <summary>
/// Where a deactivated account goes. The only way back in is linking a device, so it
/// says that and offers the link again rather than presenting a dead end.
/// </summary>
[Route("/unlinked")]
public class UnlinkedPage : ComponentBase
{
	/// <summary>
	/// Raw SVG inner markup handed to Icon as its Shape; this one is used when the host is
	/// linked-only.
	/// </summary>
	private const string GlobeShape =
		"<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M12 2a14.5 14.5 0 0 0 0 20 14.5 14.5 0 0 0 0-20\" /> <path d=\"M2 12h20\" />";

	/// <summary>
	/// The shape used when the host is not linked-only.
	/// </summary>
	private const string LaptopShape =
		"<path d=\"M18 5a2 2 0 0 1 2 2v8.526a2 2 0 0 0 .212.897l1.068 2.127a1 1 0 0 1-.9 1.45H3.62a1 1 0 0 1-.9-1.45l1.068-2.127A2 2 0 0 0 4 15.526V7a2 2 0 0 1 2-2z\" /> <path d=\"M20.054 15.987H3.946\" />";

	[Inject] private HostKind Host { get; set; } = null!;

	[Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Takes no arguments, yet is wired as a MouseEventArgs callback at the button; the factory
    /// accepts a parameterless action.
    /// </summary>
    private void LinkAgain()
	{
		// Not a replace: this is where anyone lands after being signed out remotely.
		Navigation.NavigateTo("/link");
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<Water>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderContent);
		builder.CloseComponent();
	}

	private void RenderContent(RenderTreeBuilder content)
	{
		// Read once per render so the icon, title and lead always agree.
		bool isLinkedOnly = Host.IsLinkedOnly;

		content.OpenElement(2, "section");
		content.AddAttribute(3, "class", "flex w-full max-w-[500px] flex-col items-center gap-3 text-center");
		// Names the section by the heading whose id is set below; the two strings must stay equal.
		content.AddAttribute(4, "aria-labelledby", "unlinked-title");

		content.OpenElement(5, "span");
		content.AddAttribute(6, "class", "grid size-20 place-items-center rounded-full bg-accent/12 text-accent phone:size-24");
		// The icon is decoration, so screen readers skip it and start at the heading.
		content.AddAttribute(7, "aria-hidden", "true");
		content.OpenComponent<Icon>(8);
		content.AddComponentParameter(9, "Shape", isLinkedOnly ? GlobeShape : LaptopShape);
		content.AddComponentParameter(10, "Class", "size-7 phone:size-[34px]");
		content.CloseComponent();
		content.CloseElement();

		content.AddMarkupContent(11, "\r\n        ");

		content.OpenElement(12, "h1");
		content.AddAttribute(13, "class", "m-0 mt-2.5 text-large-title phone:text-title1");
		content.AddAttribute(14, "id", "unlinked-title");
		content.AddContent(15, isLinkedOnly ? Messages.Devices.UnlinkedTitleBrowser : Messages.Devices.UnlinkedTitle);
		content.CloseElement();

		content.AddMarkupContent(16, "\r\n        ");

		content.OpenElement(17, "p");
		content.AddAttribute(18, "class", "m-0 text-title3 text-label-secondary");
		content.AddContent(19, isLinkedOnly ? Messages.Devices.UnlinkedLeadBrowser : Messages.Devices.UnlinkedLead);
		content.CloseElement();

		content.AddMarkupContent(20, "\r\n        ");

		content.OpenElement(21, "div");
		content.AddAttribute(22, "class", "mt-3.5 w-full");
		content.OpenComponent<Button>(23);
		content.AddComponentParameter(24, "Tone", ButtonTone.Primary);
		content.AddComponentParameter(25, "IsWide", true);
		content.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LinkAgain));
		content.AddAttribute(27, "ChildContent", (RenderFragment)(label => label.AddContent(28, Messages.Devices.LinkAgain)));
		content.CloseComponent();
		content.CloseElement();

		content.CloseElement();
	}
}
