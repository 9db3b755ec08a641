using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.UI.Chats;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Contacts;

/// <summary>
/// The right panel of an open chat: who this person is, how to call them or check they are really
/// them, and the few quiet things to do about the chat itself.
///
/// Calls are not offered while the contact is blocked.
///
/// The panel listens to <see cref="Session.Changed"/> and reloads the contact whenever the
/// session's revision moves, so a change made elsewhere lands here without a refresh.
/// </summary>
public partial class ContactPanel : IDisposable
{
    /// <summary>
    /// Opens verification of the contact.
    /// </summary>
    [Parameter]
    public EventCallback OnVerify { get; set; }

    /// <summary>
    /// Closes the panel.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Opens the chat search. The header's search button is covered by this panel on both hosts (full-screen over chat,
    /// the same narrow column docked beside it).
    /// </summary>
    [Parameter]
    public EventCallback OnFind { get; set; }

    /// <summary>
    /// The chat's address.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string Symbols { get; set; } = string.Empty;

    [Inject] private Session Session { get; set; } = default!;
    [Inject] private CallMedia Calls { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private Layout.WindowSize WindowSize { get; set; } = default!;
    [Inject] private HostKind Host { get; set; } = default!;

    private Address Peer => Address.TryParse(Symbols, out Address peer) ? peer : default;
    private DateTimeOffset Now => Session.Clock.GetUtcNow();

    private bool IsNamed => !string.IsNullOrWhiteSpace(_contact?.Name);

    private string VerifiedText => _contact?.VerifiedAt is { } verifiedAt
        ? Messages.Contact.VerifiedOn + " " + (verifiedAt.ToLocalTime().Date == Now.ToLocalTime().Date
            ? Messages.Contact.VerifiedToday
            : Times.Day(verifiedAt))
        : Messages.Common.Unverified;

    private string LifetimeText => _contact?.Lifetime is { } lifetime ? Times.Lifetime(lifetime) : Messages.Contact.Off;

    private string ActionsNote => Host.IsLinkedOnly ? Messages.Contact.ActionsNoteBrowser : Messages.Contact.ActionsNoteDevice;

    private string MuteText => Muting.Describe(_contact?.MutedUntil, Now);

    private MuteChoice? MuteNow => Muting.Of(_contact?.MutedUntil, Now);

    private Contact? _contact;
    private int _revision = -1;
    private IReadOnlyList<Group> _shared = [];
    private Asking _asking;
    private ReportOutcome? _reportOutcome;
    private object? _unblocked;
    private ElementReference _muteRow;
    private Menu? _muteMenu;

    private enum Asking
    {
        None,
        Name,
        Address,
        Lifetime,
        Block,
        Report,
        Clear,
        Delete
    }

    private const string Tile = "focus-ring disabled-dim flex h-[54px] min-w-0 cursor-pointer flex-col items-center justify-center gap-1 rounded-[12px] border-0 bg-tint/8 p-0 font-sans text-subheadline font-medium text-label shadow-[inset_0_0_0_1px_rgb(255_255_255/0.10)] transition hover:bg-tint/12 active:scale-97 phone:h-[68px] phone:rounded-[15px]";

    private const string Group = "flex flex-col overflow-hidden rounded-[12px] border border-solid border-tint/8 bg-tint/6 phone:rounded-[15px]";

    private const string Row = "focus-ring-inset relative flex h-10 w-full shrink-0 cursor-pointer items-center gap-1.5 border-0 bg-transparent px-3 text-left font-sans text-body transition hover:bg-tint/4 active:bg-tint/8 [&+&]:before:absolute [&+&]:before:inset-x-3 [&+&]:before:top-0 [&+&]:before:h-px [&+&]:before:bg-tint/8 phone:h-[50px] phone:px-[15px] phone:[&+&]:before:inset-x-[15px]";

    /// <summary>
    /// Stop listening to the session.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Session.Changed -= OnChanged;
    }

    /// <summary>
    /// Listen, so a rename done elsewhere lands here without a refresh.
    /// </summary>
    protected override void OnInitialized() => Session.Changed += OnChanged;
    /// <summary>
    /// Load the contact.
    /// </summary>
    protected override Task OnParametersSetAsync() => LoadAsync();

    private void OnChanged() => InvokeAsync(async () =>
    {
        try
        {
            if (Session.Revision != _revision) { _revision = Session.Revision; await LoadAsync(); }
            StateHasChanged();
        }
        catch (Exception exception) { await DispatchExceptionAsync(exception); }
    });

    private async Task LoadAsync()
    {
        if (Session.Archive is not { } archive) return;

        _contact = await archive.ContactAsync(Peer, CancellationToken.None);
        _shared = (await archive.DialoguesAsync(CancellationToken.None)).Select(dialogue => dialogue.Group).OfType<Group>()
            .Where(group => group.Has(Peer)).ToList();
    }

    private void Close() => _asking = Asking.None;
    private Task DialAsync(bool video) => Calls.DialAsync(Peer, video);

    private async Task OpenMuteAsync(MouseEventArgs click)
    {
        if (_muteMenu is not { } menu) return;
        await menu.OpenAsync(_muteRow, click.Detail == 0, isEnd: true);
    }

    private Task RenameAsync(string name)
    {
        _asking = Asking.None;
        return Session.RenameAsync(Peer, name, CancellationToken.None);
    }

    private Task SetLifetimeAsync(TimeSpan? lifetime)
    {
        return Session.Correspondence is { } correspondence ? correspondence.SetLifetimeAsync(Peer, lifetime, CancellationToken.None) : Task.CompletedTask;
    }

    private Task MuteAsync(MuteChoice choice) => Session.MuteAsync(Peer, Muting.Until(choice, Now), CancellationToken.None);

    private static IReadOnlyList<(string Label, MuteChoice Choice)> MuteChoices =>
        [
            (Messages.Common.TurnOff, MuteChoice.Off),
            (Messages.Contact.MuteHour, MuteChoice.Hour),
            (Messages.Contact.Mute8h, MuteChoice.EightHours),
            (Messages.Contact.MuteForever, MuteChoice.Forever)
        ];

    private async Task BlockAsync()
    {
        _asking = Asking.None;
        await Session.BlockAsync(Peer, CancellationToken.None);
    }

    /// <summary>
    /// Unblocks the contact and shows a short confirmation.
    /// </summary>
    private async Task UnblockAsync()
    {
        await Session.UnblockAsync(Peer, CancellationToken.None);
        _unblocked = new();
    }

    /// <summary>
    /// Sends the report and keeps its outcome on screen, so the user sees whether it was taken.
    /// </summary>
    private async Task ReportAsync(ReportChoice choice)
    {
        bool sent = await Session.ReportAsync(Peer, choice.Reason, [], null, choice.IsBlocking, CancellationToken.None);
        _asking = Asking.None;
        _reportOutcome = new(sent);
    }

    private async Task ClearAsync()
    {
        _asking = Asking.None;
        await Session.ClearAsync(Peer, CancellationToken.None);
    }

    private async Task DeleteAsync()
    {
        _asking = Asking.None;
        await Session.ForgetAsync(Peer, CancellationToken.None);
        Navigation.NavigateTo("/chats", replace: true);
    }
}
