using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Groups;

/// <summary>What can be done with one member of a group, opened from the member's row in <see cref="GroupPanel"/>.</summary>
public partial class MemberMenu : ComponentBase
{
    /// <summary>
    /// Null until the menu has rendered. OpenAsync does nothing before then.
    /// </summary>
    private Menu? _menu;

    /// <summary>The member's name, announced as the menu's label.</summary>
    [Parameter] public string Title { get; set; } = "";

    /// <summary>Whether this person is an admin, who may promote and remove.</summary>
    [Parameter] public bool CanManage { get; set; }

    /// <summary>Whether the member is an admin already.</summary>
    [Parameter] public bool IsMemberAdmin { get; set; }

    /// <summary>Whether the member is blocked.</summary>
    [Parameter] public bool IsBlocked { get; set; }

    /// <summary>
    /// The menu decides nothing about the member. Each action goes back to the owner through these.
    /// </summary>
    [Parameter] public EventCallback OnWrite { get; set; }
    [Parameter] public EventCallback OnVerify { get; set; }
    [Parameter] public EventCallback OnPromote { get; set; }
    [Parameter] public EventCallback OnRemove { get; set; }
    [Parameter] public EventCallback OnBlock { get; set; }
    [Parameter] public EventCallback OnUnblock { get; set; }
    [Parameter] public EventCallback OnReport { get; set; }

    /// <summary>Shows the menu beside the member's row.</summary>
    public Task OpenAsync(ElementReference anchor, bool isByKeyboard) => _menu?.OpenAsync(anchor, isByKeyboard) ?? Task.CompletedTask;
}
