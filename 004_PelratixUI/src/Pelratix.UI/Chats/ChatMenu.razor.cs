/*
 * Drives a context menu for one conversation, opened by key either at an anchor or at given
 * coordinates. An open call loads the dialogue and its line, stores how to open, re-renders and
 * reports the key through OnOpenChanged. The stored opening then runs once from
 * OnAfterRenderAsync. Actions read the shared _dialogue to pick a group or contact call on
 * Session, and the block, clear and delete actions drop that state before awaiting their work.
 */
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.UI.Design;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Dialogue = Pelratix.Core.Conversations.Dialogue;

namespace Pelratix.UI.Chats
{
	public partial class ChatMenu : ComponentBase
	{
        /// <summary>
        /// Which confirmation is pending; None means closing the menu may drop the loaded dialogue.
        /// </summary>
        enum Asking
        {
            None,
            Block,
            Clear,
            Delete,
            DeleteGroup,
        }

        /// <summary>
        /// Pairs labels with the first four LifetimeSheet.Lifetimes entries by index, so that list
        /// needs at least four entries.
        /// </summary>
        static IReadOnlyList<(string Label, TimeSpan? Lifetime)> Lifetimes =>
        [
            (Messages.Contact.LifetimeOff, LifetimeSheet.Lifetimes[0]),
            (Messages.Contact.LifetimeHour, LifetimeSheet.Lifetimes[1]),
            (Messages.Contact.LifetimeDay, LifetimeSheet.Lifetimes[2]),
            (Messages.Contact.LifetimeWeek, LifetimeSheet.Lifetimes[3])
        ];


        Glass.Menu? _menu;
        ChatLine? _line;
        Dialogue? _dialogue;
        Asking _asking;
        /// <summary>
        /// The pending open call, kept until a render has made _menu available.
        /// </summary>
        Func<Glass.Menu, Task>? _opening;

        [Parameter] public EventCallback<string?> OnOpenChanged { get; set; }

        [Inject] Inbox Inbox { get; set; } = default!;
        [Inject] Session Session { get; set; } = default!;
        [Inject] NavigationManager Navigation { get; set; } = default!;
        bool IsGroup => _dialogue?.Group is not null;
        /// <summary>
        /// True when the dialogue is a group that no longer contains the session's own address;
        /// false if there is no group or no address.
        /// </summary>
        bool IsFormer => _dialogue?.Group is { } group && Session.Address is { } address && !group.Has(address);
        bool IsMuted => _line?.IsMuted is true;
        bool IsUnseen => _dialogue?.HasUnseen is true;
        TimeSpan? Lifetime => _dialogue?.Group?.Lifetime ?? _dialogue?.Contact?.Lifetime;
        /// <summary>
        /// Whole days are shown from two days up, hours below that: seven days gives "7" plus the
        /// days suffix, one day gives "24" plus the hours suffix.
        /// </summary>
        string LifetimeValue => Lifetime switch
        {
            null => Messages.Contact.LifetimeOff,
            var value when value.Value.TotalDays >= 2 => $"{value.Value.TotalDays:0}{Messages.Settings.Days}",
            var value => $"{value.Value.TotalHours:0}{Messages.Settings.Hours}"
        };

        public Task OpenAsync(string key, Glass.MenuOpening opening)
            => PrepareAsync(key, menu => menu.OpenAsync(opening.Anchor, opening.IsByKeyboard));
        public Task OpenAsync(string key, double x, double y)
            => PrepareAsync(key, menu => menu.OpenAsync(x, y));
        /// <summary>
        /// Cleared before it is awaited so that renders during the opening do not open the menu a
        /// second time.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (_opening is not { } opening || _menu is null) return;
            _opening = null;
            await opening(_menu);
        }

        async Task PrepareAsync(string key, Func<Glass.Menu, Task> opening)
        {
            _dialogue = Inbox.Of(key);
            // An unknown key leaves the previous state and the menu untouched.
            if (_dialogue is null) return;

            _line = Inbox.Lines?.FirstOrDefault(line => line.Key == key);
            _asking = Asking.None;
            _opening = opening;

            // Re-render first so the menu can exist before OnAfterRenderAsync runs the stored
            // opening.
            StateHasChanged();
            await OnOpenChanged.InvokeAsync(key);
        }
        async Task ClosedAsync()
        {
            await OnOpenChanged.InvokeAsync(null);
            // While a confirmation is asked, the dialogue is kept so the confirmed action can
            // still use it.
            if (_asking is Asking.None) Forget();
        }
        Task ForgetAsync()
        {
            Forget();
            return Task.CompletedTask;
        }
        void Forget()
        {
            _line = null;
            _dialogue = null;
            _asking = Asking.None;
        }

        async Task ToggleMuteAsync()
        {
            // Unmuting clears the mute; muting sets it with no end by using the largest date.
            DateTimeOffset? mute = IsMuted ? null : DateTimeOffset.MaxValue;
            // The group case is tested first, so a dialogue carrying both a group and a contact is
            // treated as a group.
            await (_dialogue switch
            {
                { Group: { } group } => Session.MuteAsync(group.Id, mute, CancellationToken.None),
                { Contact: { } contact } => Session.MuteAsync(contact.Address, mute, CancellationToken.None),
                _ => Task.CompletedTask
            });
        }
        async Task ToggleUnseenAsync()
        {
            await (_dialogue switch
            {
                { Group: { } group } => Session.MarkUnseenAsync(group.Id, !IsUnseen, CancellationToken.None),
                { Contact: { } contact } => Session.MarkUnseenAsync(contact.Address, !IsUnseen, CancellationToken.None),
                _ => Task.CompletedTask
            });
        }
        async Task SetLifetimeAsync(TimeSpan? lifetime)
        {
            // Without correspondence the lifetime is left unchanged and nothing is reported.
            if (Session.Correspondence is not { } correspondence) return;
            if (_dialogue?.Group is { } group) await correspondence.Groups.SetLifetimeAsync(group.Id, lifetime, CancellationToken.None);
            else if (_dialogue?.Contact is { } contact) await correspondence.SetLifetimeAsync(contact.Address, lifetime, CancellationToken.None);
        }
        async Task BlockAsync()
        {
            // The call is started before Forget, because Forget clears _dialogue, which the call
            // reads.
            var task = _dialogue?.Contact is { } contact ? Session.BlockAsync(contact.Address, CancellationToken.None) : Task.CompletedTask;
            Forget();
            await task;
        }
        async Task UnblockAsync()
        {
            if (_dialogue?.Contact is { } contact) await Session.UnblockAsync(contact.Address, CancellationToken.None);
        }
        async Task ClearAsync()
        {
            var task = _dialogue switch
            {
                { Group: { } group } => Session.ClearAsync(group.Id, CancellationToken.None),
                { Contact: { } contact } => Session.ClearAsync(contact.Address, CancellationToken.None),
                _ => Task.CompletedTask
            };
            Forget();
            await task;
        }
        async Task DeleteGroupAsync()
        {
            // The group is captured before Forget so the id is still available afterwards.
            if (_dialogue?.Group is not { } group) return;
            Forget();
            // Leaves the chat only when the forget succeeded and the current path mentions this
            // group; replace keeps the removed chat out of history.
            if (await Session.ForgetAsync(group.Id, CancellationToken.None) && Navigation.ToBaseRelativePath(Navigation.Uri).Contains(group.Id.ToString(), StringComparison.Ordinal))
            {
                Navigation.NavigateTo("/chats", forceLoad: false, replace: true);
            }
        }
        async Task DeleteAsync()
        {
            if (_dialogue?.Contact is not { } contact) return;
            Forget();
            await Session.ForgetAsync(contact.Address, CancellationToken.None);
            // Unlike the group case, this navigates whatever the forget call returned.
            if (Navigation.ToBaseRelativePath(Navigation.Uri).Contains(contact.Address.Symbols, StringComparison.Ordinal))
            {
                Navigation.NavigateTo("/chats", forceLoad: false, replace: true);
            }
        }
    }
}
