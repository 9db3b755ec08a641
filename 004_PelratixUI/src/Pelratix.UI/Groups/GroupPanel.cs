/*
 * Loads one group, its members' contacts and the blocked list from the session's archive, and
 * offers actions on the group and on a member picked from its list. Loading runs whenever
 * parameters are set, and again when the session raises Changed with a revision other than the
 * last one seen; every Changed event re-renders. Group actions go through Session or its
 * Correspondence's group operations, and most first reset _asking so any open prompt closes.
 * Member actions read _picked, which PickAsync sets and renders before opening the member menu
 * against that member's row. The Changed handler added in OnInitialized is removed in Dispose.
 */
using System.Threading.Tasks;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.Core.Ports;
using Pelratix.UI.Chats;
using Pelratix.UI.Contacts;
using Pelratix.UI.Glass;
using Pelratix.UI.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Groups;

/// <summary>
/// What fills the screen beside — or over, when narrow — a chat: the whole
/// company, and the handful of things one can do to the group.
/// </summary>
public partial class GroupPanel : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public Guid GroupId { get; set; }

    /// <summary>Something asked it to; the page takes it away.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    [Parameter] public EventCallback OnFind { get; set; }

    [Inject] private Session Session { get; set; } = null!;
    [Inject] private Pelratix.Client.Media.GroupMedia GroupCalls { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private WindowSize WindowSize { get; set; } = null!;

    private const string Tile =
        "focus-ring disabled-dim flex h-[54px] min-w-0 cursor-pointer flex-col items-center justify-center " +
        "gap-1 rounded-[12px] border-0 bg-tint/8 p-0 font-sans text-subheadline font-medium text-label " +
        "shadow-[inset_0_0_0_1px_rgb(255_255_255/0.10)] transition hover:bg-tint/12 active:scale-97 phone:h-[68px] phone:rounded-[15px]";

    private const string Group =
        "flex shrink-0 flex-col overflow-hidden rounded-[12px] border border-solid border-tint/8 bg-tint/6 phone:rounded-[15px]";

    /// <summary>
    /// The [&amp;+&amp;] and [li+li&gt;&amp;] variants draw a hairline above each row that follows
    /// another row, directly or through consecutive list items, inset to match the row's side
    /// padding.
    /// </summary>
    private const string Row =
        "focus-ring-inset relative flex h-10 w-full shrink-0 cursor-pointer items-center gap-1.5 border-0 bg-transparent " +
        "px-3 text-left font-sans text-body transition enabled:hover:bg-tint/4 enabled:active:bg-tint/8 disabled:cursor-default " +
        "[&+&]:before:absolute [&+&]:before:inset-x-3 [&+&]:before:top-0 [&+&]:before:h-px [&+&]:before:bg-tint/8 " +
        "[li+li>&]:before:absolute [li+li>&]:before:inset-x-3 [li+li>&]:before:top-0 [li+li>&]:before:h-px [li+li>&]:before:bg-tint/8 " +
        "phone:h-[50px] phone:px-[15px] phone:[&+&]:before:inset-x-[15px] phone:[li+li>&]:before:inset-x-[15px]";

    /// <summary>
    /// Element per member address, looked up by PickAsync to place the member menu beside the row
    /// that was clicked.
    /// </summary>
    private readonly Dictionary<Address, ElementReference> _rows = new();
    private ElementReference _muteRow;
    private Menu? _muteMenu;
    private MemberMenu? _memberMenu;
    /// <summary>
    /// Starts at -1, so the first Changed event carrying any other revision triggers a load.
    /// </summary>
    private int _revision = -1;

    private Dictionary<Address, Contact> _contacts = new();
    private HashSet<Address> _blocked = new();
    /// <summary>
    /// Replaced by a new object after every unblock, so only its identity changes, never its
    /// content.
    /// </summary>
    private object? _unblocked;
    private Group? _group;
    private ReportOutcome? _reportOutcome;

    private Address? _picked;
    private Asking _asking;

    /// <summary>
    /// False when the session has no address or no group has been loaded yet.
    /// </summary>
    private bool IsMember => Session.Address is { } me && (_group?.Has(me) ?? false);
    /// <summary>
    /// Admin also requires membership, so a stale admin entry for a non-member still yields false.
    /// </summary>
    private bool IsAdmin => IsMember && Session.Address is { } me && (_group?.IsAdmin(me) ?? false);

    private enum Asking
    {
        None, Rename, Lifetime, Leave,
        Remove, Block, Report, Clear, Delete,
    }

    private DateTimeOffset Now => Session.Clock.GetUtcNow();
    private string LifetimeText => _group?.Lifetime is { } lifetime ? Words.Times.Lifetime(lifetime) : Messages.Groups.LifetimeOff;
    private string MuteText => Muting.Describe(_group?.MutedUntil, Now);
    private MuteChoice? MuteNow => Muting.Of(_group?.MutedUntil, Now);

    /// <summary>
    /// Builds a fresh array on every read.
    /// </summary>
    private static IReadOnlyList<(string Text, MuteChoice Choice)> MuteChoices => new (string Text, MuteChoice Choice)[]
    {
        (Messages.Common.TurnOff, MuteChoice.Off),
        (Messages.Contact.MuteHour, MuteChoice.Hour),
        (Messages.Contact.Mute8h, MuteChoice.EightHours),
        (Messages.Contact.MuteForever, MuteChoice.Forever),
    };

    /// <summary>
    /// Falls back to the bare lead text when there is no group, no own address, or no successor;
    /// otherwise it appends the successor's display name.
    /// </summary>
    private string LeaveText
    {
        get
        {
            if (_group is not { } group || Session.Address is not { } me ||
                group.Successor(me) is not { } successor)
                return Messages.Groups.LeaveLead;

            return Messages.Groups.LeaveLead + " " + Messages.Format(Messages.Groups.NextAdmin, NameOf(successor));
        }
    }

    private string PickedName => _picked is { } picked ? NameOf(picked) : string.Empty;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Session.Changed -= OnChanged;
    }

    protected override void OnInitialized() => Session.Changed += OnChanged;

    protected override Task OnParametersSetAsync() => LoadAsync();

    /// <summary>
    /// Runs on the renderer's context through InvokeAsync; because the outer call is not awaited,
    /// failures are handed to DispatchExceptionAsync rather than lost.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () =>
    {
        try
        {
            if (Session.Revision != _revision)
            {
                _revision = Session.Revision;
                await LoadAsync();
            }

            StateHasChanged();
        }
        catch (Exception x)
        {
            await DispatchExceptionAsync(x);
        }
    });

    /// <summary>
    /// With no archive it returns and keeps whatever was shown before. If the group is missing,
    /// _group becomes null but the old contacts and blocked set stay. The new collections are
    /// filled first and swapped in whole, so a render never sees them half-built; a member without
    /// a contact simply has no entry.
    /// </summary>
    private async Task LoadAsync()
    {
        if (Session.Archive is not { } archive) return;

        _group = await archive.GroupAsync(GroupId, CancellationToken.None);
        if (_group is null) return;

        var contacts = new Dictionary<Address, Contact>();
        foreach (var member in _group.Members)
            if (await archive.ContactAsync(member, CancellationToken.None) is { } contact) contacts[member] = contact;
        _contacts = contacts;

        HashSet<Address> blocked = new();
        foreach (var address in (await archive.BlockedAsync(CancellationToken.None)).Select(blocked => blocked.Address)) blocked.Add(address);
        _blocked = blocked;
    }

    /// <summary>
    /// OrderBy puts false before true and is stable, so the session's own address comes first and
    /// the rest keep the group's order.
    /// </summary>
    private IEnumerable<Address> Ordered(Group group) =>
        group.Members.OrderBy(member => member != Session.Address);

    private string NameOf(Address member)
    {
        // Members without a contact fall back to their short address.
        Contact? contact = _contacts.GetValueOrDefault(member);
        return contact?.Title ?? member.Short;
    }

    private void Close() => _asking = Asking.None;

    /// <summary>
    /// A click with Detail 0 came from the keyboard rather than a pointer; that flag is passed on
    /// to the menu.
    /// </summary>
    private Task OpenMuteAsync(MouseEventArgs click) =>
        _muteMenu?.OpenAsync(_muteRow, click.Detail == 0) ?? Task.CompletedTask;

    /// <summary>
    /// Renders with the new pick and yields once, so the menu's content shows this member before it
    /// opens.
    /// </summary>
    private async Task PickAsync(Address member, MouseEventArgs click)
    {
        _picked = member;
        StateHasChanged();
        await Task.Yield();

        if (_memberMenu is not null && _rows.TryGetValue(member, out ElementReference row))
            await _memberMenu.OpenAsync(row, click.Detail == 0);
    }

    /// <summary>
    /// The prompt closes even when the name is blank or whitespace, in which case nothing is sent.
    /// </summary>
    private Task RenameAsync(string name)
    {
        _asking = Asking.None;
        return string.IsNullOrWhiteSpace(name) || Session.Correspondence is not { } correspondence
            ? Task.CompletedTask
            : correspondence.Groups.RenameAsync(GroupId, name, CancellationToken.None);
    }

    private Task SetLifetimeAsync(TimeSpan? lifetime) =>
        Session.Correspondence is not { } correspondence ? Task.CompletedTask : correspondence.Groups.SetLifetimeAsync(GroupId, lifetime, CancellationToken.None);

    private Task MuteAsync(MuteChoice choice) =>
        Session.MuteAsync(GroupId, Muting.Until(choice, Now), CancellationToken.None);

    /// <summary>
    /// Navigates to the chat even when there is no correspondence to add the member through.
    /// </summary>
    private async Task WriteAsync()
    {
        if (_picked is not { } member) return;

        // Talking takes knowing; writing's the first word.
        if (Session.Correspondence is { } correspondence)
            await correspondence.AddAsync(member, CancellationToken.None);

        Navigation.NavigateTo("/chat/" + member.Symbols);
    }

    private void Verify()
    {
        if (_picked is { } member) Navigation.NavigateTo("/verify/" + member.Symbols);
    }

    private async Task PromoteAsync()
    {
        _asking = Asking.None;
        if (_picked is { } member && Session.Correspondence is { } correspondence)
            await correspondence.Groups.PromoteAsync(GroupId, member, CancellationToken.None);
    }

    private async Task BlockAsync()
    {
        _asking = Asking.None;
        if (_picked is { } member) await Session.BlockAsync(member, CancellationToken.None);
    }

    private async Task UnblockAsync()
    {
        _asking = Asking.None;
        if (_picked is not { } member) return;
        await Session.UnblockAsync(member, CancellationToken.None);
        _unblocked = new object();
    }

    /// <summary>
    /// The prompt is cleared only after the report returns; if the call throws, it stays open and
    /// no outcome is recorded.
    /// </summary>
    private async Task ReportAsync(ReportChoice choice)
    {
        if (_picked is not { } member) return;

        bool taken = await Session.ReportAsync(member, choice.Reason, Array.Empty<Message>(), GroupId, choice.IsBlocking, CancellationToken.None);
        _asking = Asking.None;
        _reportOutcome = new ReportOutcome(taken);
    }

    private async Task RemoveAsync()
    {
        _asking = Asking.None;
        if (_picked is { } member && Session.Correspondence is { } correspondence)
            await correspondence.Groups.RemoveAsync(GroupId, member, CancellationToken.None);
    }

    private async Task ClearAsync()
    {
        _asking = Asking.None;
        await Session.ClearAsync(GroupId, CancellationToken.None);
    }

    private async Task DeleteAsync()
    {
        _asking = Asking.None;
        // Leaves the page with a full reload only when the session reports the group was
        // forgotten.
        if (await Session.ForgetAsync(GroupId, CancellationToken.None)) Navigation.NavigateTo("/chats", forceLoad: true);
    }

    private async Task LeaveAsync()
    {
        _asking = Asking.None;

        // Leaving writes for everyone else to learn of, so the page goes first and the
        // message after it.
        Task leaving = Session.Correspondence?.Groups.LeaveAsync(GroupId, CancellationToken.None) ?? Task.CompletedTask;
        // Without a correspondence, leaving just closes the panel.
        await OnClose.InvokeAsync();
        await leaving;
    }
}
