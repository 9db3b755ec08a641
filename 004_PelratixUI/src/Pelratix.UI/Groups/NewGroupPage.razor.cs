using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.Core.Ports;
using Pelratix.UI.Glass;
using Pelratix.UI.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Groups;

/// <summary>
/// Forms a group and then names it. The first step picks members from the
/// known, unblocked contacts; naming is deferred to the second step. When
/// opened for an existing group, the picked contacts are added to it
/// instead and there is no naming step.
/// </summary>
[Route("/new-group")]
[Route("/group/{GroupId:guid}/add")]
public partial class NewGroupPage : ComponentBase
{
    const string ErrorId = "new-group-error";

    GroupDraft? _draft;
    string _filter = string.Empty;
    string _name = string.Empty;
    string? _error;
    bool _isNaming;

    /// <summary>
    /// Set when opened from an existing group. The round then adds members
    /// to that group rather than founding a new one.
    /// </summary>
    [Parameter]
    public Guid? GroupId { get; set; }

    [Inject]
    Session Session { get; set; } = null!;

    [Inject]
    NavigationManager Navigation { get; set; } = null!;

    [Inject]
    WindowSize WindowSize { get; set; } = null!;

    int MoonSize => WindowSize.IsPhone ? 40 : 32;

    /// <summary>
    /// The picker's status line: how many are chosen out of the room left.
    /// </summary>
    string Picked =>
        $"{Messages.Groups.Selected} {_draft?.Chosen.Count ?? 0} {Messages.Groups.Of} {_draft?.Room ?? 0}";

    protected override async Task OnParametersSetAsync()
    {
        // Anything but an open session with an archive goes back to the start. replace keeps this
        // page out of the history.
        if (Session.Stage != Stage.Open ||
            Session.Archive is not { } archive)
        {
            Navigation.NavigateTo("/", replace: true);
            return;
        }

        // A fresh round on open, and a fresh one when the destination
        // changes. The round otherwise survives parameter updates, which is
        // what lets `Back` from the name step return to the same selection.
        if (!_drafted.IsSet || _drafted.Id != GroupId)
        {
            _drafted = (true, GroupId);
            _isNaming = false;
            _name = string.Empty;
            _filter = string.Empty;
            _error = null;
            _draft = null;
        }

        var group = GroupId is { } id
            ? await archive.GroupAsync(id, CancellationToken.None)
            : null;
        // Only contacts with a dialogue and no block can be picked. Dialogues without a contact
        // are dropped.
        var contacts = (await archive.DialoguesAsync(CancellationToken.None))
            .Select(d => d.Contact)
            .OfType<Contact>()
            .Where(c => !c.BlockedAt.HasValue);

        // ??= keeps the existing round and its picks. The contacts and group are still fetched
        // each time but are used only when a round is new.
        _draft ??= new GroupDraft(contacts, group);
    }

    (bool IsSet, Guid? Id) _drafted;

    void Back()
    {
        // Back steps out of the name step first. Only once the list is
        // showing does it leave - and it leaves for where the round began,
        // so backing out of adding members to a group is not backing out of
        // the group.
        if (_isNaming)
        {
            _isNaming = false;
            return;
        }

        Navigation.NavigateTo(GroupId is { } id ? $"/group/{id}?info=1" : "/new");
    }

    void Close() =>
        Navigation.NavigateTo(GroupId is { } id ? $"/group/{id}" : "/chats");

    void Rename(string name)
    {
        _name = name;
        _error = null;
    }

    /// <summary>
    /// For a new group, advances to the name step. For an existing group,
    /// adds the chosen contacts and returns to the group's info.
    /// </summary>
    async Task NextAsync()
    {
        // For a new group, nothing is sent until the name step.
        if (GroupId is not { } id)
        {
            _isNaming = true;
            return;
        }

        // Missing either of these returns without any notice.
        if (Session.Correspondence is not { } correspondence ||
            _draft is null)
        {
            return;
        }

        await correspondence.Groups.AddAsync(id, _draft.Chosen, CancellationToken.None);

        Navigation.NavigateTo($"/group/{id}?info=1");
    }

    async Task CreateAsync()
    {
        if (Session.Correspondence is not { } correspondence ||
            _draft is null ||
            string.IsNullOrWhiteSpace(_name))
        {
            return;
        }

        // Blank names are refused above, and surrounding spaces are trimmed off.
        var group = await correspondence.Groups.CreateAsync(
            _name.Trim(), _draft.Chosen, CancellationToken.None);
        // On failure the page stays on the name step and shows the error.
        if (group is null)
        {
            _error = Messages.Chats.Unreachable;
            return;
        }

        // Applying the default lifetime must not keep the chooser waiting
        // on the way to the new group.
        var applying = Session.ApplyDefaultLifetimeAsync(group.Id, CancellationToken.None);

        Navigation.NavigateTo($"/group/{group.Id}");
        // Awaited after navigating, so a failure still surfaces here even though the page has
        // moved on.
        await applying;
    }
}
