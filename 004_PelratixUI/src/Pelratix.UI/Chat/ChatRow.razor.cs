using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Design;

/// <summary>One of the conversations, however long it gets.</summary>
/// <remarks>
/// Its own component rather than a fragment in its parent's loop,
/// so the first render after an entry is added re-renders the line that changed
/// and its neighbours in the order, not the list - the gain grows with the length.
/// The failure is rendering from the retained node map after the tree moved on
/// under the list's keys, so the row keys on the chat rather than the position,
/// and keeps the component it last drew in force while the parent's state races
/// ahead of its render queue.
/// </remarks>
public partial class ChatRow
{
    private ChatLine? _drawn;
    private bool _wasSelected;

    /// <summary>One of the conversations list's lines.</summary>
    [Parameter, EditorRequired]
    public required ChatLine Line { get; set; }

    /// <summary>Whether it is the open one, marked where it stands.</summary>
    [Parameter]
    public bool IsSelected { get; set; }

    /// <summary>Link to the chat's page - its route in the stack both
    /// the compact side sheet and the expanded pane show in the content area.</summary>
    /// <remarks>
    /// Always a real <c>&lt;A&gt;</c> and never a <c>NavLink</c>, which paints itself
    /// active off the URL at each location change - re-running this row's render the
    /// link and its neighbours' heads skip, and the swap after a navigation lagged the
    /// location change by a frame. <see cref="IsSelected"/> is told by the list, which
    /// re-renders at exactly the points the location changes.
    /// </remarks>
    private string Href =>
        Line.Found is { } at
            ? $"{Line.Route}?at={at}&q={Uri.EscapeDataString(Line.Sought ?? string.Empty)}"
            : Line.Route;

    private string? ToneClass => Line.Tone switch
    {
        PreviewTone.Unseen => "is-unseen",
        PreviewTone.Missed => "is-missed",
        PreviewTone.Alarm => "is-alarm",
        _ => null,
    };

    protected override void OnInitialized()
    {
        _drawn = Line;
        _wasSelected = IsSelected;
    }

    /// <summary>Draws only where the line changed - an entry added renders
    /// that chat, not the list; the equality is the record's own, so a key, a
    /// seed reading or a flag it moved.</summary>
    /// <remarks>
    /// By equality and not by reference - the list re-orders around the one that
    /// jumped to the top, and every surviving line comes back as a reference that
    /// used to force its own re-render on the way past one that had not.
    /// Dropping a member of the parameters has the same cost: Blazor compares
    /// every one of them, falls through to must-draw, and a search box
    /// naming no member of the line re-drew every row on every keystroke.
    /// </remarks>
    protected override bool ShouldRender()
    {
        var drawn = _drawn;

        if (drawn is not null &&
            IsSelected == _wasSelected &&
            Line.Seeds.SequenceEqual(drawn.Seeds) &&
            Line with { Seeds = drawn.Seeds } == drawn)
            return false;

        _drawn = Line;
        _wasSelected = IsSelected;
        return true;
    }
}
