using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Design;

/// <summary>
/// The app bar of every screen — one vocabulary instead of each screen hand-rolling back
/// navigation and a title local to itself. Deeper screens get a back control that either runs
/// the screen's own <see cref="OnBack"/> or navigates to <see cref="BackTo"/>.
///
/// The title is a plain string with an optional moon (or group of moons) and a subtitle, or a
/// fragment when a screen needs more than that.
/// </summary>
public class NavBar : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute to every element this class emits so the component's scoped styles
    /// match them. Child components such as IconButton and Icon don't receive it.
    /// </summary>
    private const string Scope = "b-fwe3updd0a";

    /// <summary>The heading text.</summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>True on a root screen: the title carries the app's display type.</summary>
    [Parameter]
    public bool IsRoot { get; set; }

    /// <summary>
    /// True when the title is an addressee (the chat's peer), drawn in the address style.
    /// </summary>
    [Parameter]
    public bool IsAddress { get; set; }

    /// <summary>The seed of the single moon drawn beside the title.</summary>
    [Parameter]
    public string? Seed { get; set; }

    /// <summary>The seeds of a group's moons; takes precedence over <see cref="Seed"/>.</summary>
    [Parameter]
    public IReadOnlyList<string>? Seeds { get; set; }

    /// <summary>Makes the heading a button, marked with a chevron.</summary>
    [Parameter]
    public EventCallback OnTitle { get; set; }

    [Parameter]
    public SubtitleTone SubtitleTone { get; set; }

    [Parameter]
    public string? Subtitle { get; set; }

    [Parameter]
    public Glyph? SubtitleGlyph { get; set; }

    [Parameter]
    public bool IsRegular { get; set; }

    /// <summary>Where back navigates when no <see cref="OnBack"/> is given.</summary>
    [Parameter]
    public string? BackTo { get; set; }

    [Parameter]
    public bool IsBackNarrowOnly { get; set; }

    /// <summary>
    /// Swaps the back chevron for the sheet's close control.
    /// </summary>
    [Parameter]
    public bool IsModal { get; set; }

    /// <summary>Back as an action rather than a destination — what the conversation does to leave a search without leaving the chat.</summary>
    [Parameter]
    public EventCallback OnBack { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public RenderFragment? Actions { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    private NavigationManager Navigation
    {
        get; set;
    } = null!;

    /// <summary>
    /// A root screen never shows back, even if OnBack or BackTo is set. Without either of them
    /// there is no back control at all.
    /// </summary>
    private bool HasBack => !IsRoot && (OnBack.HasDelegate || BackTo is not null);

    /// <summary>
    /// IsRoot outranks IsAddress; with neither set the title is "strong".
    /// </summary>
    private string TitleClass => IsRoot ? "display one-line" : IsAddress ? "addr one-line" : "strong one-line";

    /// <summary>
    /// Any tone other than Verified or Warn adds no class, leaving "subtitle " with a trailing
    /// space.
    /// </summary>
    private string? ToneClass => SubtitleTone switch
    {
        SubtitleTone.Verified => "is-verified",
        SubtitleTone.Warn => "is-warn",
        _ => null,
    };

    /// <summary>
    /// The region gives the heading's sequence numbers (22–54) their own scope, so they diff the
    /// same way whether the heading sits inside the title button or directly in the title div.
    /// </summary>
    private RenderFragment Heading => builder =>
    {
        builder.OpenRegion(0);
        BuildHeading(builder);
        builder.CloseRegion();
    };

    /// <summary>
    /// Only reachable from the back button, which HasBack gates, so OnBack or BackTo is always
    /// present here.
    /// </summary>
    private Task BackAsync()
    {
        // OnBack wins when both are set, so BackTo is then only the data-back marker.
        if (OnBack.HasDelegate)
        {
            return OnBack.InvokeAsync();
        }

        // Non-null here because HasBack requires BackTo when OnBack has no delegate.
        Navigation.NavigateTo(BackTo!);

        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Unset flags leave stray spaces, e.g. root only gives "nav  root ", which is harmless in
        // a class list.
        builder.AddAttribute(1, "class", "nav " + (IsRegular ? "regular" : null) + " " + (IsRoot ? "root" : null) + " " + (IsBackNarrowOnly ? "back-narrow" : null));
        // A null BackTo omits the attribute entirely.
        builder.AddAttribute(2, "data-back", BackTo);
        builder.AddAttribute(3, Scope);

        if (HasBack)
        {
            builder.OpenComponent<IconButton>(4);
            builder.AddComponentParameter(5, "Glyph", IsModal ? Glyph.X : Glyph.ChevronLeft);
            builder.AddComponentParameter(6, "Label", IsModal ? Messages.Common.Close : Messages.Common.Back);
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create(this, BackAsync));
            builder.AddComponentParameter(8, "data-back-button", string.Empty);
            builder.CloseComponent();
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "title");
        builder.AddAttribute(11, Scope);

        // ChildContent replaces the whole heading (moons, title, subtitle), and OnTitle is then
        // ignored.
        if (ChildContent is not null)
        {
            builder.AddContent(12, ChildContent);
        }
        else if (OnTitle.HasDelegate)
        {
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "title-button");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTitle));
            builder.AddAttribute(17, Scope);
            builder.AddContent(18, Heading);
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(19, Heading);
        }

        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n    ");
        builder.AddContent(21, Actions);
        builder.CloseElement();
    }

    private void BuildHeading(RenderTreeBuilder builder)
    {
        // An empty Seeds list falls back to Seed, and with neither set no moon is drawn.
        if (Seeds is { Count: > 0 })
        {
            builder.OpenComponent<MoonGroup>(22);
            builder.AddComponentParameter(23, "Seeds", Seeds);
            builder.AddComponentParameter(24, "Size", 40);
            builder.CloseComponent();
        }
        else if (Seed is not null)
        {
            builder.OpenComponent<Moon>(25);
            builder.AddComponentParameter(26, "Seed", Seed);
            builder.AddComponentParameter(27, "Size", 40);
            builder.CloseComponent();
        }

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "texts");
        builder.AddAttribute(30, Scope);

        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "title-line");
        builder.AddAttribute(33, Scope);

        builder.OpenElement(34, "h1");
        builder.AddAttribute(35, "class", TitleClass);
        builder.AddAttribute(36, Scope);
        builder.AddContent(37, Title);
        builder.CloseElement();

        // Matches the button wrapping in BuildRenderTree, so the chevron appears only when the
        // title is clickable.
        if (OnTitle.HasDelegate)
        {
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "title-chevron");
            // Decorative only: the button's accessible name comes from the title text.
            builder.AddAttribute(40, "aria-hidden", "true");
            builder.AddAttribute(41, Scope);
            builder.OpenComponent<Icon>(42);
            builder.AddComponentParameter(43, "Glyph", Glyph.ChevronRight);
            builder.AddComponentParameter(44, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        // A null Subtitle drops the whole row including SubtitleGlyph, while an empty string still
        // renders an empty row.
        if (Subtitle is not null)
        {
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "subtitle " + ToneClass);
            builder.AddAttribute(47, Scope);

            if (SubtitleGlyph is { } glyph)
            {
                builder.OpenComponent<Icon>(48);
                builder.AddComponentParameter(49, "Glyph", glyph);
                builder.AddComponentParameter(50, "Size", 14);
                builder.CloseComponent();
            }

            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "one-line");
            builder.AddAttribute(53, Scope);
            builder.AddContent(54, Subtitle);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
