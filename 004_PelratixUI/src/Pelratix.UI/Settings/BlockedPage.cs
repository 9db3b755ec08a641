/*
 * Lists the addresses this device has blocked and lets the user unblock each one, with an Undo
 * toast that blocks it again. The page opens only for an open session. It loads the list from the
 * session's archive and then reloads whenever Session.Changed fires with a new revision.
 * Unblocking records the entry in _unblocked before calling the session, so the toast can name it
 * and Undo can restore it. The list itself is never edited here: it changes only through a reload.
 */
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Settings;

/// <summary>
/// The directory of who this device is not to hear from.
/// A list with nothing on it is still a state that must be designed: the page says so,
/// rather than leaving a heading over nothing.
/// </summary>
[Route("/settings/blocked")]
public class BlockedPage : ComponentBase, IDisposable
{
	/// <summary>What this device has shut out, from the store that survives a restart.</summary>
	private IReadOnlyList<Core.Conversations.Blocked>? _blocked;

	/// <summary>What was just unblocked, kept one Undo toast long, to give back with one press.</summary>
	private Core.Conversations.Blocked? _unblocked;

	/// <summary>
	/// Starts at -1 so the first Changed event always reloads. OnInitializedAsync loads without
	/// recording the revision it read.
	/// </summary>
	private int _revision = -1;

	[Inject] private Session Session { get; set; } = null!;
	[Inject] private NavigationManager Navigation { get; set; } = null!;

	/// <inheritdoc />
	public void Dispose()
	{
		// Removing a handler that was never added does nothing. So this line is harmless when
		// OnInitializedAsync navigated away before subscribing.
		GC.SuppressFinalize(this);
		Session.Changed -= OnChanged;
	}

	/// <inheritdoc />
	protected override async Task OnInitializedAsync()
	{
		// Without an open session there is nothing to list. Navigating with replace keeps this
		// page out of the back history.
		if (Session.Stage is not Stage.Open)
		{
			Navigation.NavigateTo("/", replace: true);
			return;
		}

		// The handler is subscribed before the first load, so a block or unblock made while the
		// load is awaited still leads to a reload.
		Session.Changed += OnChanged;
		await LoadAsync();
	}

	/// <inheritdoc />
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// The frame's content takes sequence numbers 3 to 62, and the toast continues from 63.
		// Each call keeps a fixed number so the renderer can match nodes between renders.
		builder.OpenComponent<SettingsFrame>(0);
		builder.AddComponentParameter(1, "Section", SettingsSection.Blocked);
		builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildFrame);
		builder.CloseComponent();
		builder.AddMarkupContent(63, "\r\n\r\n");

		builder.OpenComponent<Toast>(64);
		// Text stays null while nothing waits to be undone. Key carries the entry itself.
		builder.AddComponentParameter(65, "Text", _unblocked is null ? null : Messages.Blocked.Unblocked);
		builder.AddComponentParameter(66, "Key", _unblocked);
		builder.AddComponentParameter(67, "Shape", "<path d=\"M20 6 9 17l-5-5\" />");
		builder.AddComponentParameter(68, "ActionText", Messages.Common.Undo);
		builder.AddComponentParameter(69, "OnAction", EventCallback.Factory.Create(this, UndoAsync));
		// Once the toast expires, the entry is dropped, and a later Undo returns at the guard in
		// UndoAsync.
		builder.AddComponentParameter(70, "OnExpired", EventCallback.Factory.Create(this, () => _unblocked = null));
		builder.CloseComponent();
	}

	private void BuildFrame(RenderTreeBuilder builder)
	{
		builder.OpenComponent<ScreenTitle>(3);
		builder.AddComponentParameter(4, "Title", Messages.Settings.Blocked);
		builder.AddComponentParameter(5, "OnBack", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
		builder.AddComponentParameter(6, "Class", "-mt-5 -ml-1 beside:hidden");
		builder.CloseComponent();
		builder.AddMarkupContent(7, "\r\n    ");

		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "flex flex-col phone:hidden");
		builder.OpenElement(10, "a");
		builder.AddAttribute(11, "href", SettingsSections.Href(SettingsSection.Privacy));
		builder.AddAttribute(12, "class", "focus-ring inline-flex items-center gap-1 self-start rounded-[6px] text-message text-accent no-underline transition hover:opacity-80");
		builder.OpenComponent<Icon>(13);
		builder.AddComponentParameter(14, "Shape", "<path d=\"m15 18-6-6 6-6\" />");
		builder.AddComponentParameter(15, "Class", "size-3.5");
		builder.AddComponentParameter(16, "Stroke", 2.5);
		builder.CloseComponent();
		builder.AddContent(17, Messages.Settings.Privacy);
		builder.CloseElement();
		builder.AddMarkupContent(18, "\r\n        ");
		builder.OpenElement(19, "h2");
		builder.AddAttribute(20, "class", "m-0 mt-2.5 text-title2 text-label");
		builder.AddContent(21, Messages.Settings.Blocked);
		builder.CloseElement();
		builder.CloseElement();

		// Until LoadAsync has filled _blocked, only the title and heading render. Before the load,
		// there is no group and no empty-list message.
		if (_blocked is not { } blocked)
			return;

		builder.OpenComponent<SettingsGroup>(22);
		builder.AddComponentParameter(23, "Title", Messages.Blocked.Section);
		builder.AddComponentParameter(24, "Note", Messages.Blocked.Note);
		builder.AddAttribute(25, "ChildContent", (RenderFragment)(group => BuildEntries(group, blocked)));
		builder.CloseComponent();
	}

	private void BuildEntries(RenderTreeBuilder builder, IReadOnlyList<Core.Conversations.Blocked> blocked)
	{
		// An empty list gets a sentence of its own in place of an empty ul.
		if (blocked.Count == 0)
		{
			builder.OpenElement(26, "p");
			builder.AddAttribute(27, "class", "m-0 flex h-[52px] items-center phone:h-[65px] justify-center text-body text-label-secondary");
			builder.AddContent(28, Messages.Blocked.Empty);
			builder.CloseElement();
			return;
		}

		builder.OpenElement(29, "ul");
		builder.AddAttribute(30, "class", "m-0 flex list-none flex-col p-0");
		builder.AddAttribute(31, "aria-label", Messages.Settings.Blocked);

		foreach (var entry in blocked)
		{
			// A blank or whitespace-only Name switches the title to the code font and forces
			// left-to-right direction.
			var isNameless = string.IsNullOrWhiteSpace(entry.Name);

			builder.OpenElement(32, "li");
			builder.AddAttribute(33, "data-blocked", entry.Address.Symbols);
			builder.AddAttribute(34, "class", "relative flex h-14 items-center gap-3 px-3.5 [&+&]:before:absolute [&+&]:before:top-0 [&+&]:before:right-3.5 [&+&]:before:left-[58px] [&+&]:before:h-px [&+&]:before:bg-tint/8 phone:h-[70px] phone:gap-[12.5px] phone:px-[17.5px] phone:[&+&]:before:right-[17.5px] phone:[&+&]:before:left-[70px]");
			// Rows are keyed by address so the diff matches rows when an entry leaves or returns.
			// Blazor throws if two sibling rows share a key, so each address may appear only once
			// in the list.
			builder.SetKey(entry.Address);

			// Two avatars are built, at sizes 40 and 32. The hidden and beside classes decide
			// which one shows at a given layout.
			builder.OpenElement(35, "span");
			builder.AddAttribute(36, "class", "flex beside:hidden");
			builder.OpenComponent<Moon>(37);
			builder.AddComponentParameter(38, "Seed", entry.Address.Symbols);
			builder.AddComponentParameter(39, "Size", 40);
			builder.CloseComponent();
			builder.CloseElement();
			builder.AddMarkupContent(40, "\r\n                            ");

			builder.OpenElement(41, "span");
			builder.AddAttribute(42, "class", "hidden beside:flex");
			builder.OpenComponent<Moon>(43);
			builder.AddComponentParameter(44, "Seed", entry.Address.Symbols);
			builder.AddComponentParameter(45, "Size", 32);
			builder.CloseComponent();
			builder.CloseElement();
			builder.AddMarkupContent(46, "\r\n                            ");

			builder.OpenElement(47, "span");
			builder.AddAttribute(48, "class", "flex min-w-0 flex-1 flex-col gap-0.5");
			builder.OpenElement(49, "span");
			builder.AddAttribute(50, "class", "truncate " + (isNameless ? "font-code text-[13px] phone:text-body" : "text-body") + " text-label");
			builder.AddAttribute(51, "dir", isNameless ? "ltr" : null);
			builder.AddContent(52, entry.Title);
			builder.CloseElement();
			builder.AddMarkupContent(53, "\r\n                                ");
			builder.OpenElement(54, "span");
			builder.AddAttribute(55, "class", "truncate text-subheadline text-label-secondary");
			builder.AddContent(56, Messages.Format(Messages.Blocked.Since, Words.Times.Day(entry.At)));
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(57, "\r\n                            ");

			builder.OpenElement(58, "button");
			builder.AddAttribute(59, "type", "button");
			builder.AddAttribute(60, "class", "focus-ring h-[26px] shrink-0 cursor-pointer rounded-button border-0 bg-tint/10 px-3 font-sans text-body font-medium text-label transition hover:bg-tint/16 active:scale-97 phone:h-8 phone:rounded-[10px] phone:px-[15px]");
			// The foreach variable is fresh on each pass, so each button's lambda unblocks its own
			// row's entry.
			builder.AddAttribute<MouseEventArgs>(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnblockAsync(entry)));
			builder.AddContent(62, Messages.Contact.Unblock);
			builder.CloseElement();

			builder.CloseElement();
		}

		builder.CloseElement();
	}

	private void OnChanged()
		=> _ = InvokeAsync(async () =>
		{
			try
			{
				// The revision alone is the trigger: an address added while this page was
				// open would otherwise never appear until the user left and returned.
				if (Session.Revision != _revision)
				{
					_revision = Session.Revision;
					await LoadAsync();
				}

				// The page re-renders on every change, whether or not a reload happened.
				StateHasChanged();
			}
			catch (Exception exception)
			{
				// The task from InvokeAsync is discarded. Without this handoff, a failure in the
				// reload would go unobserved instead of reaching the component's error handling.
				await DispatchExceptionAsync(exception);
			}
		});

	private void Back() => Navigation.NavigateTo("/settings");

	private async Task LoadAsync()
	{
		// A session without an archive leaves _blocked as it was.
		if (Session.Archive is { } archive)
			_blocked = await archive.BlockedAsync(CancellationToken.None);
	}

	private async Task UnblockAsync(Core.Conversations.Blocked entry)
	{
		// This is set before the await, so the render after the click already shows the toast for
		// this entry.
		_unblocked = entry;
		await Session.UnblockAsync(entry.Address, CancellationToken.None);
	}

	/// <summary>Blocks again: the Undo half of the toast, restoring what <see cref="UnblockAsync"/> removed.</summary>
	private async Task UndoAsync()
	{
		if (_unblocked is not { } entry)
			return;

		// This is cleared before the await, so a second Undo press during BlockAsync returns at
		// the guard instead of blocking twice.
		_unblocked = null;
		await Session.BlockAsync(entry.Address, CancellationToken.None);
	}
}
