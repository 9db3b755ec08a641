/*
 * Renders one conversation of the chat list as a ChatRow, passing it the fields of a ChatLine, a
 * link that can point at a search hit, an avatar, and the badges labelled by Messages.Contact.Mute
 * and Messages.Contact.Blocked. The line's Seeds drive the avatar: a MoonGroup for group lines, or
 * a single Moon from the first seed otherwise. ShouldRender skips a redraw when the line and the
 * two marks match what was last drawn. A click on the row menu goes up through OnMore, tagged with
 * the line's key.
 */
using Pelratix.UI.Design;
using Moon = Pelratix.UI.Glass.Moon;
using MoonGroup = Pelratix.UI.Glass.MoonGroup;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Chats;

public class ConversationRow : ComponentBase
{
    [Parameter, EditorRequired] public required ChatLine Line { get; set; }
    [Parameter] public bool IsSelected { get; set; }
    [Parameter] public bool IsMenuOpen { get; set; }
    [Parameter] public EventCallback<(string Key, MenuOpening Opening)> OnMore { get; set; }

    /// <summary>
    /// When the line carries a search hit, the link adds it as at and the escaped search text as q.
    /// For example, Route "/c/7", Found 12 and Sought "a b" give "/c/7?at=12&amp;q=a%20b", and a
    /// null Sought gives an empty q. Without a hit the route is used bare.
    /// </summary>
    private string Href => Line.Found is { } found ? $"{Line.Route}?at={found}&q={Uri.EscapeDataString(Line.Sought ?? string.Empty)}" : Line.Route;

    // Remembering what was last drawn and refusing to draw the same again spares
    // the row that rests, and the moons mounted in its two slots. A row whose line
    // or marks changed is drawn again in full.
    private ChatLine? _drawn;
    private bool _wasSelected;
    private bool _wasMenuOpen;

    /// <summary>
    /// The first render always happens, so the first parameters are recorded here; this lets
    /// ShouldRender skip a later parameter set that is identical.
    /// </summary>
    protected override void OnInitialized()
    {
        _drawn = Line;
        _wasSelected = IsSelected;
        _wasMenuOpen = IsMenuOpen;
    }

    protected override bool ShouldRender()
    {
        ChatLine? shown = _drawn;
        // Seeds are compared element by element first. The with copy then takes shown's Seeds, so
        // the == check below weighs only the other members and does not depend on which Seeds
        // instance each line holds.
        if (shown is not null && IsSelected == _wasSelected && IsMenuOpen == _wasMenuOpen
            && Line.Seeds.SequenceEqual(shown.Seeds))
            // Everything a row shows either arrives in the line or is one of the two
            // marks, so a comparison of the lines taken with the two marks where they
            // are found decides the whole question.
            if (Line with { Seeds = shown.Seeds } == shown) return false;
        // The remembered state moves only when a render is allowed, so the next call compares
        // against what is actually on screen.
        _drawn = Line;
        _wasSelected = IsSelected;
        _wasMenuOpen = IsMenuOpen;
        return true;
    }

    /// <summary>
    /// The row's key is attached so that the handler knows which conversation's menu is opening.
    /// </summary>
    private Task MoreAsync(MenuOpening opening) => OnMore.InvokeAsync((Line.Key, opening));

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers are fixed literals, one per source position, which the renderer relies
        // on to diff this tree against the previous one; they must stay constant for each
        // position.
        __builder.OpenComponent<ChatRow>(0);
        __builder.AddComponentParameter(1, "Href", Href);
        __builder.AddComponentParameter(2, "Title", Line.Title);
        __builder.AddComponentParameter(3, "IsAddress", Line.IsAddress);
        __builder.AddComponentParameter(4, "Preview", Line.Preview);
        __builder.AddComponentParameter(5, "Lead", Line.PreviewLead);
        __builder.AddComponentParameter(6, "PreviewShape", PreviewShapes.Of(Line.PreviewGlyph));
        __builder.AddComponentParameter(7, "Sought", Line.Sought);
        __builder.AddComponentParameter(8, "Tone", PreviewShapes.ToneOf(Line.Tone));
        __builder.AddComponentParameter(9, "Time", Line.Time);
        __builder.AddComponentParameter(10, "IsUnseen", Line.IsUnseen);
        __builder.AddComponentParameter(11, "UnseenLabel", Messages.Chats.Unseen);
        __builder.AddComponentParameter(12, "IsSelected", IsSelected);
        __builder.AddComponentParameter(13, "OnMore", EventCallback.Factory.Create<MenuOpening>(this, MoreAsync));
        __builder.AddComponentParameter(14, "MoreLabel", Messages.Chats.RowMenu);
        __builder.AddComponentParameter(15, "IsMenuOpen", IsMenuOpen);
        __builder.AddComponentParameter(16, "data-chat", Line.Key);
        // Two copies of the avatar are built, at sizes 50 and 40, and their classes show one at a
        // time. The first is flex and becomes hidden under beside, and the second is the reverse.
        __builder.AddAttribute(17, "Avatar", (RenderFragment)(__builder2 =>
        {
            if (Line.IsGroup)
            {
                __builder2.OpenElement(18, "span");
                __builder2.AddAttribute(19, "class", "flex [--ring:var(--a-water-bg-secondary)] beside:hidden");
                __builder2.OpenComponent<MoonGroup>(20);
                __builder2.AddComponentParameter(21, "Seeds", Line.Seeds);
                __builder2.AddComponentParameter(22, "Size", 50);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(23, "\r\n            ");
                __builder2.OpenElement(24, "span");
                __builder2.AddAttribute(25, "class", "hidden [--ring:var(--a-water-bg-secondary)] beside:flex");
                __builder2.OpenComponent<MoonGroup>(26);
                __builder2.AddComponentParameter(27, "Seeds", Line.Seeds);
                __builder2.AddComponentParameter(28, "Size", 40);
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            else
            {
                __builder2.OpenElement(29, "span");
                __builder2.AddAttribute(30, "class", "flex beside:hidden");
                __builder2.OpenComponent<Moon>(31);
                // A non-group line must have at least one seed, since Seeds[0] is read; only the
                // larger moon gets HaloFrom.
                __builder2.AddComponentParameter(32, "Seed", Line.Seeds[0]);
                __builder2.AddComponentParameter(33, "Size", 50);
                __builder2.AddComponentParameter(34, "HaloFrom", 50);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(35, "\r\n            ");
                __builder2.OpenElement(36, "span");
                __builder2.AddAttribute(37, "class", "hidden beside:flex");
                __builder2.OpenComponent<Moon>(38);
                __builder2.AddComponentParameter(39, "Seed", Line.Seeds[0]);
                __builder2.AddComponentParameter(40, "Size", 40);
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
        }));
        __builder.AddAttribute(41, "Badges", (RenderFragment)(__builder2 =>
        {
            // Each badge is added on its own, so a line that is both muted and blocked shows both
            // badges, and a line with neither gets an empty fragment.
            if (Line.IsMuted)
            {
                __builder2.OpenComponent<Icon>(42);
                __builder2.AddComponentParameter(43, "Shape", "<path d=\"M10.268 21a2 2 0 0 0 3.464 0\" /> <path d=\"M17 17H4a1 1 0 0 1-.74-1.673C4.59 13.956 6 12.499 6 8a6 6 0 0 1 .258-1.742\" /> <path d=\"m2 2 20 20\" /> <path d=\"M8.668 3.01A6 6 0 0 1 18 8c0 2.687.77 4.653 1.707 6.05\" />");
                __builder2.AddComponentParameter(44, "Class", "size-3.5 shrink-0 text-label-secondary");
                __builder2.AddComponentParameter(45, "Label", Messages.Contact.Mute);
                __builder2.CloseComponent();
            }
            if (Line.IsBlocked)
            {
                __builder2.OpenComponent<Icon>(46);
                __builder2.AddComponentParameter(47, "Shape", "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M4.929 4.929 19.07 19.071\" />");
                __builder2.AddComponentParameter(48, "Class", "size-3.5 shrink-0 text-label-secondary");
                __builder2.AddComponentParameter(49, "Label", Messages.Contact.Blocked);
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
    }
}
