/*
 * Renders the settings screen as a Blazor component and turns its switches, pickers and
 * confirmation sheets into calls on the injected session and appearance services. The route's
 * section segment is resolved through Chosen, which sends burner and temporary sessions away from
 * sections they may not open. A phone-width window gets one long grouped list, or the pushed theme
 * page. A wider window gets only the groups of the chosen tab. Row fragments are shared by both
 * layouts, while every sheet is built at top level on each render and opened only when the private
 * _sheet value names it. Session and window-size change events re-render the page, and the
 * blocked-contacts count is recounted when the session revision moves.
 */
using System.Globalization;
using Pelratix.Client.Locking;
using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.UI.Glass;
using Pelratix.UI.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Settings;

/// <summary>
/// Two route templates reach this page: the bare route leaves Section null, and the longer one
/// fills it from the path segment. Chosen then maps either case to a concrete section.
/// </summary>
[Route("/settings")]
[Route("/settings/{Section}")]
public class SettingsPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Shown as visible text in the help group: as the row subtitle on phones and as the row value
    /// elsewhere. The help rows build their own mail links separately.
    /// </summary>
    public const string SupportMail = "support@chatapp.example";

    /// <summary>
    /// Icon markup passed as a Shape parameter. It is used by the phone theme row in the appearance
    /// group and by ModeRow outside phone layout.
    /// </summary>
    private const string PaletteShape =
        "<path d=\"M12 22a1 1 0 0 1 0-20 10 9 0 0 1 10 9 5 5 0 0 1-5 5h-2.25a1.75 1.75 0 0 0-1.4 2.8l.3.4a1.75 1.75 0 0 1-1.4 2.8z\" /> <circle cx=\"13.5\" cy=\"6.5\" r=\".5\" fill=\"currentColor\" /> <circle cx=\"17.5\" cy=\"10.5\" r=\".5\" fill=\"currentColor\" /> <circle cx=\"6.5\" cy=\"12.5\" r=\".5\" fill=\"currentColor\" /> <circle cx=\"8.5\" cy=\"7.5\" r=\".5\" fill=\"currentColor\" />";

    /// <summary>
    /// Icon markup shared by TemporaryRow, LifetimeRow and, on phones, the end-session row of
    /// TemporaryDangerGroup.
    /// </summary>
    private const string TimerShape =
        "<line x1=\"10\" x2=\"14\" y1=\"2\" y2=\"2\" /> <line x1=\"12\" x2=\"15\" y1=\"14\" y2=\"11\" /> <circle cx=\"12\" cy=\"14\" r=\"8\" />";

    /// <summary>
    /// Names which bottom sheet is open. Each value except None matches the IsOpen test of exactly
    /// one sheet in BuildRenderTree, so at most one sheet is open at a time.
    /// </summary>
    private enum Pending
    {
        None,
        /// <summary>
        /// Opens the address sheet from the QR button in AddressCard.
        /// </summary>
        Address,
        /// <summary>
        /// Set when the biometrics switch is turned on; the passcode sheet must succeed before
        /// biometrics are actually used.
        /// </summary>
        Biometrics,
        /// <summary>
        /// Entry of a new duress code. It is reached directly when none is set, or after the owner
        /// passcode is confirmed on the DuressSet sheet.
        /// </summary>
        Duress,
        /// <summary>
        /// Shown when a duress code already exists; it offers change, which needs the passcode
        /// first, and remove as the secondary action.
        /// </summary>
        DuressSet,
        /// <summary>
        /// Entry of the guest passcode, either for a new guest profile or, with _isChangingGuest
        /// set, for changing an existing one.
        /// </summary>
        Guest,
        /// <summary>
        /// Shown when a guest profile exists: confirm the owner passcode to change it, or delete it
        /// with the secondary action.
        /// </summary>
        GuestSet,
        Temporary,
        /// <summary>
        /// Opens the end-session sheet from TemporaryDangerGroup.
        /// </summary>
        TemporaryEnd,
        /// <summary>
        /// Asks for the passcode before erase-after-failures is turned off; turning it on needs no
        /// sheet.
        /// </summary>
        EraseOff,
        /// <summary>
        /// Final erase confirmation; a burner session is not asked for a passcode here.
        /// </summary>
        Erase
    }

    /// <summary>
    /// Raw path segment from the second route template; null on the bare route. It is read only
    /// through Chosen.
    /// </summary>
    [Parameter] public string? Section { get; set; }

    /// <summary>
    /// The source and target of almost every value on this page. Its Changed event drives
    /// re-rendering through OnChanged.
    /// </summary>
    [Inject] private Session Session { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IHaptics Haptics { get; set; } = default!;
    /// <summary>
    /// IsLinkedOnly hides the guest and temporary rows and adds the privacy note.
    /// </summary>
    [Inject] private HostKind Host { get; set; } = default!;
    [Inject] private Appearance Appearance { get; set; } = default!;
    /// <summary>
    /// IsPhone chooses between the single-list phone layout and the tabbed layout; its Changed
    /// event also re-renders the page.
    /// </summary>
    [Inject] private WindowSize WindowSize { get; set; } = default!;

    /// <summary>Privacy note, shown only on a linked-only host.</summary>
    private string? PrivacyNote => Host.IsLinkedOnly ? Messages.Settings.WakeBrowserNote : null;

    /// <summary>
    /// Resolves the section to show, with session rules taking precedence over the URL. A burner
    /// session asking for Protection, Devices or Danger gets General. A temporary session asking
    /// for Theme gets Appearance. Every other section passes through unchanged. For example, on a
    /// burner session the Devices path renders the General tab.
    /// </summary>
    private SettingsSection Chosen => SettingsSections.Of(Section) switch
    {
        SettingsSection.Protection or SettingsSection.Devices or SettingsSection.Danger
            when Session.IsBurner => SettingsSection.General,
        SettingsSection.Theme when Session.IsTemporary => SettingsSection.Appearance,
        var section => section
    };

    /// <summary>
    /// True only when neither the host nor the session is linked to another device. GuestRow and
    /// TemporaryRow render nothing otherwise.
    /// </summary>
    private bool KeepsOwnIdentity => !Host.IsLinkedOnly && !Session.IsLinkedDevice;

    /// <summary>
    /// When the device reports a biometry kind, its name is formatted into the lead text; otherwise
    /// the plain lead is used.
    /// </summary>
    private string GuestSetLead => Session.Biometry != BiometryKind.None
        ? Messages.Format(Messages.Guest.SetLeadWith, Words.BiometryName.Of(Session.Biometry))
        : Messages.Guest.SetLead;

    /// <summary>
    /// Appends the biometry name after a space when one exists. With BiometryKind.None it yields
    /// the bare title, although BiometricsRow is not rendered in that case.
    /// </summary>
    private string BiometricsTitle => Session.Biometry != BiometryKind.None
        ? Messages.Protection.BiometricsTitle + " " + Words.BiometryName.Of(Session.Biometry)
        : Messages.Protection.BiometricsTitle;

    /// <summary>
    /// Note text chosen by biometry kind. It is shared by the row subtitle and the enable sheet's
    /// description.
    /// </summary>
    private string BiometricsNote => Words.BiometryName.NoteOf(Session.Biometry);

    /// <summary>
    /// Current sheet. It defaults to None, so every sheet starts closed. Row click handlers write
    /// it directly, and the async sheet handlers write it through Show.
    /// </summary>
    private Pending _sheet;

    /// <summary>
    /// Number of blocked contacts shown by BlockedRow. It stays 0, or keeps its last count, when
    /// the session has no archive.
    /// </summary>
    private int _blocked;

    /// <summary>
    /// Last session revision seen by OnChanged. It starts at -1 and is updated only there, so
    /// initialization's count is followed by a recount on the first notification whose revision
    /// differs.
    /// </summary>
    private int _revision = -1;

    /// <summary>
    /// Set after the owner passcode is confirmed on the DuressSet sheet. It lets the duress entry
    /// sheet offer a way back; it is cleared on save, back and close.
    /// </summary>
    private bool _isChangingDuress;
    /// <summary>
    /// True while an existing guest passcode is being changed rather than a new guest profile being
    /// created. It selects which session call SaveGuestAsync makes.
    /// </summary>
    private bool _isChangingGuest;
    /// <summary>
    /// Owner passcode kept from ChangeGuestAsync until the guest sheet saves. Close and
    /// BackToGuestSet null it, so it lives only while the change flow is open.
    /// </summary>
    private string? _ownerPasscode;

    /// <summary>
    /// Fixed option order for both the theme picker and the segmented control; ThemeText gives each
    /// option its label.
    /// </summary>
    private static IReadOnlyList<ThemeMode> Themes { get; } =
        new[] { ThemeMode.Automatic, ThemeMode.Light, ThemeMode.Dark };

    /// <summary>
    /// Detaches both change handlers. This also runs when initialization returned early without
    /// subscribing, which is harmless because removing a handler that was never added changes
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Session.Changed -= OnChanged;
        WindowSize.Changed -= OnChanged;
    }

    protected override async Task OnInitializedAsync()
    {
        // The page needs an open session. Otherwise it replaces the history entry with the root
        // route and skips subscribing and counting.
        if (Session.Stage != Stage.Open)
        {
            Navigation.NavigateTo("/", forceLoad: false, replace: true);
            return;
        }
        // Subscribing before the first count means a session change that arrives during the await
        // still schedules a re-render.
        Session.Changed += OnChanged;
        WindowSize.Changed += OnChanged;
        // Fills _blocked for the first render. It does not record the revision, so _revision still
        // holds -1 here.
        await CountBlockedAsync();
    }

    /// <summary>The instant that the auto-lock setting allows, spelled out.</summary>
    public static string LockText(TimeSpan after) => after.TotalSeconds == 0
        ? Messages.Protection.AtOnce
        : after.TotalMinutes == 1 ? Messages.Protection.After1m
            : after.TotalMinutes == 5 ? Messages.Protection.After5m
            : after.TotalHours == 1 ? Messages.Protection.After1h
            : $"{Messages.Protection.After} {Words.Times.Lifetime(after)}";

    /// <summary>
    /// Maps a theme mode to its label. Any value other than Automatic or Light falls to the dark
    /// label.
    /// </summary>
    private static string ThemeText(ThemeMode theme) => theme switch
    {
        ThemeMode.Automatic => Messages.Settings.AppearanceAutomatic,
        ThemeMode.Light => Messages.Settings.AppearanceLight,
        _ => Messages.Settings.AppearanceDark
    };

    /// <summary>
    /// Picker label for an auto-lock choice: LockText with its first character upper-cased, so a
    /// mid-sentence phrase can stand alone as an option.
    /// </summary>
    private static string LockChoice(TimeSpan after)
    {
        var label = LockText(after);
        // The culture-sensitive upper-casing touches only index 0. For example, a label starting
        // with "after" starts with "After". An empty label gives an empty string instead of
        // failing on label[0].
        return label is { Length: > 0 } ? char.ToUpper(label[0]) + label[1..] : string.Empty;
    }

    /// <summary>
    /// Picker text for a message lifetime. Exactly 1 hour, 24 hours and 7 days get fixed labels,
    /// and zero means off. Any other span, such as 30 minutes, is spelled out by
    /// Words.Times.Lifetime.
    /// </summary>
    private static string LifetimeText(TimeSpan lifetime) => lifetime switch
    {
        var value when value == TimeSpan.FromHours(1) => Messages.Contact.LifetimeHour,
        var value when value == TimeSpan.FromHours(24) => Messages.Contact.LifetimeDay,
        var value when value == TimeSpan.FromDays(7) => Messages.Contact.LifetimeWeek,
        var value when value == TimeSpan.Zero => Messages.Contact.LifetimeOff,
        var value => Words.Times.Lifetime(value)
    };

    /// <summary>
    /// Converts the picker's zero back to null, so off is stored as no default lifetime. This
    /// mirrors Lifetimes and LifetimeRow, which turn null into zero for display.
    /// </summary>
    private void ChooseLifetime(TimeSpan lifetime) =>
        Session.DefaultLifetime = lifetime == TimeSpan.Zero ? null : lifetime;

    /// <summary>
    /// Event handlers may run off the renderer's context, so the work is marshalled with
    /// InvokeAsync. The returned task is discarded, and failures are handled inside it.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(async () =>
    {
        try
        {
            // Re-queries the archive only when the session revision has moved; other change
            // notifications just re-render with the cached count.
            if (Session.Revision != _revision)
            {
                _revision = Session.Revision;
                await CountBlockedAsync();
            }
            // Runs after a possible recount, so the re-render shows the fresh blocked count.
            StateHasChanged();
        }
        catch (Exception exception)
        {
            // Hands the failure to the renderer's error handling; otherwise it would be lost in
            // the discarded task.
            await DispatchExceptionAsync(exception);
        }
    });

    /// <summary>
    /// Reads the blocked list from the session's archive and keeps only its length. The list itself
    /// is not stored on the page.
    /// </summary>
    private async Task CountBlockedAsync()
    {
        // Without an archive, _blocked keeps its previous value instead of being reset.
        if (Session.Archive is { } archive)
        {
            _blocked = (await archive
                .BlockedAsync(CancellationToken.None)).Count;
        }
    }

    /// <summary>Phone lists push their own page, so Back returns to the list.</summary>
    private void BackToList() =>
        Navigation.NavigateTo("/settings", forceLoad: false, replace: false);

    /// <summary>
    /// Closes whichever sheet is open and resets both change flows, including the kept owner
    /// passcode. It is shared by every sheet as its OnClose callback.
    /// </summary>
    private void Close()
    {
        _sheet = Pending.None;
        _isChangingDuress = false;
        _isChangingGuest = false;
        _ownerPasscode = null;
    }

    /// <summary>
    /// Back from the guest entry sheet to the guest management sheet. It drops the kept owner
    /// passcode, so changing the guest passcode again requires a fresh confirmation.
    /// </summary>
    private void BackToGuestSet()
    {
        _sheet = Pending.GuestSet;
        _isChangingGuest = false;
        _ownerPasscode = null;
    }

    /// <summary>
    /// Back from the duress entry sheet to the duress management sheet; CanGoBack turns false on
    /// the next render.
    /// </summary>
    private void BackToDuressSet()
    {
        _sheet = Pending.DuressSet;
        _isChangingDuress = false;
    }

    /// <summary>
    /// Turning the switch on only opens the passcode sheet, and the switch shows
    /// Session.UsesBiometrics until that sheet succeeds. Turning it off stops biometrics at once
    /// with no confirmation.
    /// </summary>
    private void ToggleBiometrics(bool isOn)
    {
        if (isOn)
        {
            _sheet = Pending.Biometrics;
        }
        else
        {
            Session.StopUsingBiometrics();
        }
    }

    /// <summary>
    /// Off is guarded: it opens the EraseOff sheet, and the flag changes only if StopErasingAsync
    /// accepts the passcode.
    /// </summary>
    private void ToggleErasing(bool isOn)
    {
        if (isOn)
        {
            // Turning it back on is harmless.
            Session.ErasesAfterFailures = true;
        }
        else
        {
            _sheet = Pending.EraseOff;
        }
    }

    /// <summary>
    /// Called by the biometrics passcode sheet. It returns the failure message for the sheet if the
    /// session refuses, and otherwise closes the sheet and returns null.
    /// </summary>
    private async Task<string?> EnableBiometricsAsync(string passcode)
    {
        if (!await Session.UseBiometricsAsync(passcode, CancellationToken.None))
        {
            return Messages.Protection.BiometricsFailed;
        }
        return Show(Pending.None);
    }

    /// <summary>
    /// Called by the duress entry sheet with the new code. A refusal gives the DuressSame message
    /// and leaves the sheet open. Success ends the change flow and closes the sheet.
    /// </summary>
    private async Task<string?> SetDuressAsync(string code)
    {
        if (!await Session.SetDuressCodeAsync(code, CancellationToken.None))
        {
            return Messages.Protection.DuressSame;
        }
        _isChangingDuress = false;
        return Show(Pending.None);
    }

    /// <summary>
    /// First step of changing a duress code: the owner passcode is only checked. On success the
    /// entry sheet opens with a way back to this sheet.
    /// </summary>
    private async Task<string?> ChangeDuressAsync(string passcode)
    {
        if (!await Session.ConfirmsAsync(passcode, CancellationToken.None))
        {
            return Wrong();
        }
        _isChangingDuress = true;
        return Show(Pending.Duress);
    }

    /// <summary>
    /// Secondary action of the duress management sheet. It removes the code only if the session
    /// accepts the passcode.
    /// </summary>
    private async Task<string?> RemoveDuressAsync(string passcode)
    {
        if (!await Session.RemoveDuressCodeAsync(passcode, CancellationToken.None))
        {
            return Wrong();
        }
        return Show(Pending.None);
    }

    /// <summary>
    /// First step of changing the guest passcode. After the session confirms the owner passcode, it
    /// is kept in _ownerPasscode for SaveGuestAsync, because the guest sheet in change mode does
    /// not use the passcode it passes.
    /// </summary>
    private async Task<string?> ChangeGuestAsync(string passcode)
    {
        if (!await Session.ConfirmsAsync(passcode, CancellationToken.None))
        {
            return Wrong();
        }

        _ownerPasscode = passcode;
        _isChangingGuest = true;
        return Show(Pending.Guest);
    }

    /// <summary>
    /// Saves from the guest sheet in one of two modes. When changing, the owner passcode kept by
    /// ChangeGuestAsync is used and the passcode argument is ignored. When creating, the passcode
    /// argument is sent along with the new guest passcode.
    /// </summary>
    private async Task<string?> SaveGuestAsync(string passcode, string guestPasscode)
    {
        // If the kept owner passcode is missing in change mode, the && short-circuits to false
        // without calling the session, and the save is refused.
        var isGuestSaved = _isChangingGuest
            ? _ownerPasscode is { } currentPasscode &&
                await Session.ChangeGuestPasscodeAsync(
                    currentPasscode,
                    guestPasscode,
                    CancellationToken.None)
            : await Session.SetGuestProfileAsync(
                passcode,
                guestPasscode,
                CancellationToken.None);

        // Refusal is signalled with an error haptic and the Refused message; the sheet stays open
        // and the flow flags are kept.
        if (!isGuestSaved)
        {
            Haptics.Play(Haptic.Error);
            return Messages.Guest.Refused;
        }

        // Close clears the change flag and the kept owner passcode before Show closes the sheet
        // and re-renders.
        Close();
        return Show(Pending.None);
    }

    /// <summary>
    /// Secondary action of the guest management sheet; the guest profile is deleted only if the
    /// passcode is accepted.
    /// </summary>
    private async Task<string?> RemoveGuestAsync(string passcode)
    {
        if (!await Session.RemoveGuestProfileAsync(passcode, CancellationToken.None))
        {
            return Wrong();
        }
        return Show(Pending.None);
    }

    /// <summary>
    /// Confirms the EraseOff sheet. It turns erase-after-failures off only if the session accepts
    /// the passcode.
    /// </summary>
    private async Task<string?> StopErasingAsync(string passcode)
    {
        if (!await Session.StopErasingAsync(passcode, CancellationToken.None))
        {
            return Wrong();
        }
        return Show(Pending.None);
    }

    /// <summary>
    /// Confirms the final erase. A burner session erases with a null passcode, which matches the
    /// sheet not asking for one in that case.
    /// </summary>
    private async Task<string?> EraseAsync(string passcode)
    {
        // The passcode argument is ignored for burner sessions, so whatever the sheet passes has
        // no effect there.
        if (!await Session.EraseAsync(Session.IsBurner ? null : passcode, CancellationToken.None))
        {
            return Wrong();
        }
        // After erasing, the welcome page replaces this entry in history, so Back does not return
        // to settings. Null is returned without touching _sheet, since the page is navigated away.
        Navigation.NavigateTo("/welcome", forceLoad: false, replace: true);
        return null;
    }

    /// <summary>
    /// Common refusal for wrong passcodes: error haptic plus the shared wrong-passcode message,
    /// which the calling sheet receives as its result.
    /// </summary>
    private string? Wrong()
    {
        Haptics.Play(Haptic.Error);
        return Messages.Unlock.Wrong;
    }

    /// <summary>
    /// The async sheet handlers are plain delegates rather than EventCallbacks, so nothing
    /// re-renders this page after them. Show sets the sheet and calls StateHasChanged explicitly,
    /// then returns null as the success result.
    /// </summary>
    private string? Show(Pending sheet)
    {
        _sheet = sheet;
        StateHasChanged();
        return null;
    }

    /// <summary>
    /// Builds the settings frame with layout-dependent content, then every sheet after it at top
    /// level. The sheets are present on every render and open according to _sheet.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsFrame>(0);
        builder.AddComponentParameter(1, "Section", Chosen);
        // The child content has its own sequence numbering. Its numbers only need to be fixed and
        // unique within each branch, which is why the phone and tab branches use separate ranges.
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            // On phones the theme section is its own pushed page: a title with a Back button to
            // the list, the sample and the palettes, and nothing else.
            if (WindowSize.IsPhone && Chosen == SettingsSection.Theme)
            {
                content.OpenComponent<ScreenTitle>(0);
                content.AddComponentParameter(1, "Title", Messages.Settings.Theme);
                content.AddComponentParameter(2, "OnBack",
                    EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
                content.AddComponentParameter(3, "Class", "-mt-5 -ml-1");
                content.CloseComponent();
                content.AddContent(4, ThemeSample);
                content.AddContent(5, Palettes);
                return;
            }

            // The phone layout lists every group in one scroll; it returns before the tab switch
            // below.
            if (WindowSize.IsPhone)
            {
                content.AddContent(6, AddressCard);
                // Burner sessions get no protection group at all, matching Chosen's redirect away
                // from Protection.
                if (!Session.IsBurner)
                {
                    content.OpenComponent<SettingsGroup>(7);
                    content.AddComponentParameter(8, "Title", Messages.Protection.Title);
                    content.AddComponentParameter(9, "ChildContent", (RenderFragment)(rows =>
                    {
                        rows.AddContent(0, AutoLockRow);
                        rows.AddContent(1, BiometricsRow);
                        rows.AddContent(2, DuressRow);
                        rows.AddContent(3, GuestRow);
                        rows.AddContent(4, TemporaryRow);
                        rows.AddContent(5, EraseAfterRow);
                        rows.AddContent(6, LockNowRow);
                    }));
                    content.CloseComponent();
                }

                // The phone privacy group also holds the content filter switch; in the tabbed
                // layout that switch lives under General instead.
                content.OpenComponent<SettingsGroup>(10);
                content.AddComponentParameter(11, "Title", Messages.Settings.Privacy);
                content.AddComponentParameter(12, "Note", PrivacyNote);
                content.AddComponentParameter(13, "ChildContent", (RenderFragment)(rows =>
                {
                    rows.AddContent(0, RelayRow);
                    rows.AddContent(1, WakeRow);
                    rows.AddContent(2, TypingRow);
                    rows.AddContent(3, FilterRow);
                    rows.AddContent(4, LifetimeRow);
                    rows.AddContent(5, BlockedRow);
                }));
                content.CloseComponent();

                content.OpenComponent<SettingsGroup>(14);
                content.AddComponentParameter(15, "Title", Messages.Settings.Appearance);
                content.AddComponentParameter(16, "ChildContent", (RenderFragment)(rows =>
                {
                    // Temporary sessions get no theme row, matching Chosen's redirect from Theme
                    // to Appearance. The row shows the current palette number and links to the
                    // theme page.
                    if (!Session.IsTemporary)
                    {
                        rows.OpenComponent<SettingRow>(0);
                        rows.AddComponentParameter(1, "Shape", PaletteShape);
                        rows.AddComponentParameter(2, "Title", Messages.Settings.Theme);
                        rows.AddComponentParameter(3, "Value",
                            Messages.Format(Messages.Settings.ThemeNumber, Appearance.Palette));
                        rows.AddComponentParameter(4, "Href", SettingsSections.Href(SettingsSection.Theme));
                        rows.CloseComponent();
                    }
                    rows.AddContent(5, ModeRow);
                    rows.AddContent(6, ChatBackgroundRow);
                }));
                content.CloseComponent();

                content.OpenComponent<SettingsGroup>(17);
                content.AddComponentParameter(18, "Title", Messages.Settings.Device);
                content.AddComponentParameter(19, "ChildContent", (RenderFragment)(rows =>
                {
                    rows.AddContent(0, ServerRow);
                    // The devices row appears only for a full, unlinked session. A linked session
                    // gets the linked-devices card after this group instead.
                    if (!Session.IsBurner && !Session.IsLinkedDevice)
                    {
                        rows.AddContent(1, DevicesRow);
                    }
                }));
                content.CloseComponent();

                // A linked, non-burner session shows the card in place of the devices row.
                if (!Session.IsBurner && Session.IsLinkedDevice)
                {
                    content.OpenComponent<Devices.LinkedDevicesCard>(20);
                    content.CloseComponent();
                }
                content.AddContent(21, HelpGroup);
                // Erase is offered to every non-burner session. A burner gets the end-session
                // group only when it is also temporary, and otherwise no danger group.
                if (!Session.IsBurner)
                {
                    content.AddContent(22, DangerGroup);
                }
                else if (Session.IsTemporary)
                {
                    content.AddContent(23, TemporaryDangerGroup);
                }
                return;
            }

            // The wide layout renders only the tab owning the chosen section. Sections whose tab
            // matches none of these cases leave the frame's content empty.
            switch (SettingsSections.TabOf(Chosen))
            {
                // General holds the address card, server and filter rows, and help. A temporary
                // session also gets its end-session group here.
                case SettingsSection.General:
                    content.AddContent(24, AddressCard);
                    content.OpenComponent<SettingsGroup>(25);
                    content.AddComponentParameter(26, "Label", Messages.Settings.General);
                    content.AddComponentParameter(27, "ChildContent", (RenderFragment)(rows =>
                    {
                        rows.AddContent(0, ServerRow);
                        rows.AddContent(1, FilterRow);
                    }));
                    content.CloseComponent();
                    content.AddContent(28, HelpGroup);
                    if (Session.IsTemporary)
                    {
                        content.AddContent(29, TemporaryDangerGroup);
                    }
                    break;

                // Burner sessions never reach this case because Chosen turns Protection into
                // General for them.
                case SettingsSection.Protection:
                    content.OpenComponent<SettingsGroup>(30);
                    content.AddComponentParameter(31, "Label", Messages.Protection.Title);
                    content.AddComponentParameter(32, "Note", Messages.Protection.ScreenLock);
                    content.AddComponentParameter(33, "ChildContent", (RenderFragment)(rows =>
                    {
                        rows.AddContent(0, AutoLockRow);
                        rows.AddContent(1, BiometricsRow);
                        rows.AddContent(2, DuressRow);
                        rows.AddContent(3, GuestRow);
                        rows.AddContent(4, TemporaryRow);
                        rows.AddContent(5, EraseAfterRow);
                        rows.AddContent(6, LockNowRow);
                    }));
                    content.CloseComponent();
                    content.AddContent(34, DangerGroup);
                    break;

                // The privacy tab omits the filter switch, which General carries in this layout.
                case SettingsSection.Privacy:
                    content.OpenComponent<SettingsGroup>(35);
                    content.AddComponentParameter(36, "Label", Messages.Settings.Privacy);
                    content.AddComponentParameter(37, "Note", PrivacyNote);
                    content.AddComponentParameter(38, "ChildContent", (RenderFragment)(rows =>
                    {
                        rows.AddContent(0, RelayRow);
                        rows.AddContent(1, WakeRow);
                        rows.AddContent(2, TypingRow);
                        rows.AddContent(3, LifetimeRow);
                        rows.AddContent(4, BlockedRow);
                    }));
                    content.CloseComponent();
                    break;

                case SettingsSection.Appearance:
                    content.OpenComponent<SettingsGroup>(39);
                    content.AddComponentParameter(40, "Label", Messages.Settings.Appearance);
                    content.AddComponentParameter(41, "ChildContent", (RenderFragment)(rows =>
                    {
                        rows.AddContent(0, ModeRow);
                        rows.AddContent(1, ChatBackgroundRow);
                    }));
                    content.CloseComponent();
                    // Theme sample and palettes sit under the appearance tab in the wide layout;
                    // temporary sessions do not get them.
                    if (!Session.IsTemporary)
                    {
                        content.AddContent(42, ThemeSample);
                        content.AddContent(43, Palettes);
                    }
                    break;

                // A linked session sees the linked-devices card only; a full session gets the
                // devices row linking to the devices page.
                case SettingsSection.Devices:
                    if (Session.IsLinkedDevice)
                    {
                        content.OpenComponent<Devices.LinkedDevicesCard>(44);
                        content.CloseComponent();
                        break;
                    }
                    content.OpenComponent<SettingsGroup>(45);
                    content.AddComponentParameter(46, "Label", Messages.Devices.Title);
                    content.AddComponentParameter(47, "ChildContent", (RenderFragment)(rows =>
                    {
                        rows.AddContent(0, DevicesRow);
                    }));
                    content.CloseComponent();
                    break;
            }
        }));
        builder.CloseComponent();

        // One close callback is shared by all sheets, so closing any of them runs Close and resets
        // both change flows.
        var onClose = EventCallback.Factory.Create(this, Close);

        // Address sheet, opened by the QR button in AddressCard.
        builder.OpenComponent<Chats.AddressSheet>(3);
        builder.AddComponentParameter(4, "IsOpen", _sheet == Pending.Address);
        builder.AddComponentParameter(5, "OnClose", onClose);
        builder.CloseComponent();

        // Biometrics enable sheet, opened when the switch is turned on.
        builder.OpenComponent<PasscodeSheet>(6);
        builder.AddComponentParameter(7, "IsOpen", _sheet == Pending.Biometrics);
        builder.AddComponentParameter(8, "Title", BiometricsTitle);
        builder.AddComponentParameter(9, "Description", BiometricsNote);
        builder.AddComponentParameter(10, "Confirm", Messages.Protection.Enable);
        builder.AddComponentParameter(11, "OnConfirm", (Func<string, Task<string?>>)EnableBiometricsAsync);
        builder.AddComponentParameter(12, "OnClose", onClose);
        builder.CloseComponent();

        // Duress code entry. CanGoBack is true only after a confirmed change request, which lets
        // the user return to the management sheet.
        builder.OpenComponent<DuressSheet>(13);
        builder.AddComponentParameter(14, "IsOpen", _sheet == Pending.Duress);
        builder.AddComponentParameter(15, "OnSave", (Func<string, Task<string?>>)SetDuressAsync);
        builder.AddComponentParameter(16, "OnClose", onClose);
        builder.AddComponentParameter(17, "CanGoBack", _isChangingDuress);
        builder.AddComponentParameter(18, "OnBack", EventCallback.Factory.Create(this, BackToDuressSet));
        builder.CloseComponent();

        // Duress management sheet. The confirm button checks the passcode before changing the
        // code, and the secondary button removes it.
        builder.OpenComponent<PasscodeSheet>(19);
        builder.AddComponentParameter(20, "IsOpen", _sheet == Pending.DuressSet);
        builder.AddComponentParameter(21, "Title", Messages.Protection.Duress);
        builder.AddComponentParameter(22, "Heading", Messages.Protection.DuressSetTitle);
        builder.AddComponentParameter(23, "Description", Messages.Protection.DuressSetLead);
        builder.AddComponentParameter(24, "Confirm", Messages.Protection.DuressChange);
        builder.AddComponentParameter(25, "OnConfirm", (Func<string, Task<string?>>)ChangeDuressAsync);
        builder.AddComponentParameter(26, "Secondary", Messages.Protection.DuressRemove);
        builder.AddComponentParameter(27, "IsSecondaryDanger", true);
        builder.AddComponentParameter(28, "OnSecondary", (Func<string, Task<string?>>)RemoveDuressAsync);
        builder.AddComponentParameter(29, "OnClose", onClose);
        builder.CloseComponent();

        // Guest entry sheet. IsChanging tells it whether SaveGuestAsync will change an existing
        // passcode or create a profile.
        builder.OpenComponent<GuestSheet>(30);
        builder.AddComponentParameter(31, "IsOpen", _sheet == Pending.Guest);
        builder.AddComponentParameter(32, "IsChanging", _isChangingGuest);
        builder.AddComponentParameter(33, "OnSave", (Func<string, string, Task<string?>>)SaveGuestAsync);
        builder.AddComponentParameter(34, "OnClose", onClose);
        builder.AddComponentParameter(35, "OnBack", EventCallback.Factory.Create(this, BackToGuestSet));
        builder.CloseComponent();

        // Guest management sheet. The confirm button checks the owner passcode before a change,
        // and the secondary button deletes the profile.
        builder.OpenComponent<PasscodeSheet>(36);
        builder.AddComponentParameter(37, "IsOpen", _sheet == Pending.GuestSet);
        builder.AddComponentParameter(38, "Title", Messages.Guest.Title);
        builder.AddComponentParameter(39, "Description", GuestSetLead);
        builder.AddComponentParameter(40, "Confirm", Messages.Guest.Change);
        builder.AddComponentParameter(41, "OnConfirm", (Func<string, Task<string?>>)ChangeGuestAsync);
        builder.AddComponentParameter(42, "Secondary", Messages.Guest.Delete);
        builder.AddComponentParameter(43, "IsSecondaryDanger", true);
        builder.AddComponentParameter(44, "OnSecondary", (Func<string, Task<string?>>)RemoveGuestAsync);
        builder.AddComponentParameter(45, "OnClose", onClose);
        builder.CloseComponent();

        // Temporary session sheet, opened from TemporaryRow.
        builder.OpenComponent<TemporarySheet>(46);
        builder.AddComponentParameter(47, "IsOpen", _sheet == Pending.Temporary);
        builder.AddComponentParameter(48, "OnClose", onClose);
        builder.CloseComponent();

        builder.OpenComponent<Entry.TemporaryEnd>(49);
        builder.AddComponentParameter(50, "IsOpen", _sheet == Pending.TemporaryEnd);
        builder.AddComponentParameter(51, "OnClose", onClose);
        builder.CloseComponent();

        // Passcode check before turning erase-after-failures off.
        builder.OpenComponent<PasscodeSheet>(52);
        builder.AddComponentParameter(53, "IsOpen", _sheet == Pending.EraseOff);
        builder.AddComponentParameter(54, "Title", Messages.Protection.EraseOffQuestion);
        builder.AddComponentParameter(55, "Description", Messages.Protection.EraseOffLead);
        builder.AddComponentParameter(56, "Confirm", Messages.Protection.TurnOff);
        builder.AddComponentParameter(57, "IsDanger", true);
        builder.AddComponentParameter(58, "OnConfirm", (Func<string, Task<string?>>)StopErasingAsync);
        builder.AddComponentParameter(59, "OnClose", onClose);
        builder.CloseComponent();

        // Final erase confirmation. A linked device gets the unlinking description instead of the
        // erase one.
        builder.OpenComponent<PasscodeSheet>(60);
        builder.AddComponentParameter(61, "IsOpen", _sheet == Pending.Erase);
        builder.AddComponentParameter(62, "Title", Messages.Settings.EraseQuestion);
        builder.AddComponentParameter(63, "Description",
            Session.IsLinkedDevice ? Messages.Devices.UnlinkedLead : Messages.Settings.EraseLead);
        builder.AddComponentParameter(64, "Confirm", Messages.Settings.Erase);
        builder.AddComponentParameter(65, "IsDanger", true);
        // Burner sessions confirm without a passcode, and EraseAsync passes null for them.
        builder.AddComponentParameter(66, "AsksPasscode", !Session.IsBurner);
        builder.AddComponentParameter(67, "OnConfirm", (Func<string, Task<string?>>)EraseAsync);
        builder.AddComponentParameter(68, "OnClose", onClose);
        builder.CloseComponent();
    }

    /// <summary>
    /// The user's own address: an avatar seeded from it, the address text, and a button that opens
    /// the address sheet.
    /// </summary>
    private RenderFragment AddressCard => builder =>
    {
        builder.OpenComponent<SettingsGroup>(0);
        builder.AddComponentParameter(1, "Label", Messages.Chats.YourAddress);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(0, "div");
            card.AddAttribute(1, "class", "flex items-center gap-3 px-3.5 py-3 phone:px-4");

            // Two avatars at different sizes are both rendered, and the beside: utility classes
            // hide one of them according to layout.
            card.OpenElement(2, "span");
            card.AddAttribute(3, "class", "flex beside:hidden");
            card.OpenComponent<Moon>(4);
            // A null address gives a null seed rather than failing, and the text below is empty in
            // that case.
            card.AddComponentParameter(5, "Seed", Session.Address?.Symbols);
            card.AddComponentParameter(6, "Size", 56);
            card.CloseComponent();
            card.CloseElement();

            card.OpenElement(7, "span");
            card.AddAttribute(8, "class", "hidden beside:flex");
            card.OpenComponent<Moon>(9);
            card.AddComponentParameter(10, "Seed", Session.Address?.Symbols);
            card.AddComponentParameter(11, "Size", 40);
            card.CloseComponent();
            card.CloseElement();

            card.OpenElement(12, "span");
            card.AddAttribute(13, "class", "flex min-w-0 flex-1 flex-col gap-0.5");
            card.OpenElement(14, "span");
            card.AddAttribute(15, "class", "text-subheadline text-label-secondary");
            card.AddContent(16, Messages.Chats.YourAddress);
            card.CloseElement();
            // The address always reads left to right.
            card.OpenElement(17, "span");
            card.AddAttribute(18, "class", "own-address truncate font-code text-[17px] text-label beside:text-[14px]");
            card.AddAttribute(19, "dir", "ltr");
            card.AddContent(20, Session.Address?.Display);
            card.CloseElement();
            card.CloseElement();

            card.OpenComponent<RoundButton>(21);
            card.AddComponentParameter(22, "Shape",
                "<rect width=\"5\" height=\"5\" x=\"3\" y=\"3\" rx=\"1\" /> <rect width=\"5\" height=\"5\" x=\"16\" y=\"3\" rx=\"1\" /> <rect width=\"5\" height=\"5\" x=\"3\" y=\"16\" rx=\"1\" /> <path d=\"M21 16h-3a2 2 0 0 0-2 2v3\" /> <path d=\"M21 21v.01\" /> <path d=\"M12 7v3a2 2 0 0 1-2 2H7\" /> <path d=\"M3 12h.01\" /> <path d=\"M12 3h.01\" /> <path d=\"M12 16v.01\" /> <path d=\"M16 12h1\" /> <path d=\"M21 12v.01\" /> <path d=\"M12 21v-1\" />");
            card.AddComponentParameter(23, "Label", Messages.Chats.MyAddressQr);
            card.AddComponentParameter(24, "IsSmallBeside", true);
            // The EventCallback has this page as receiver, so the page re-renders after the click
            // and the newly set sheet opens.
            card.AddComponentParameter(25, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sheet = Pending.Address; }));
            card.CloseComponent();

            card.CloseElement();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Read-only row showing the host of the current relay.
    /// </summary>
    private RenderFragment ServerRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<rect width=\"20\" height=\"8\" x=\"2\" y=\"2\" rx=\"2\" ry=\"2\" /> <rect width=\"20\" height=\"8\" x=\"2\" y=\"14\" rx=\"2\" ry=\"2\" /> <line x1=\"6\" x2=\"6.01\" y1=\"6\" y2=\"6\" /> <line x1=\"6\" x2=\"6.01\" y1=\"18\" y2=\"18\" />");
        builder.AddComponentParameter(2, "Title", Messages.Settings.Server);
        builder.AddComponentParameter(3, "Subtitle", Messages.Settings.ServerNote);
        // With no relay the value is null rather than throwing.
        builder.AddComponentParameter(4, "Value", Session.Relay?.Address.Host);
        builder.CloseComponent();
    };

    /// <summary>
    /// Switch bound directly to the session's content filter flag.
    /// </summary>
    private RenderFragment FilterRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<path d=\"M10.733 5.076a10.744 10.744 0 0 1 11.205 6.575 1 1 0 0 1 0 .696 10.747 10.747 0 0 1-1.444 2.49\" /> <path d=\"M14.084 14.158a3 3 0 0 1-4.242-4.242\" /> <path d=\"M17.479 17.499a10.75 10.75 0 0 1-15.417-5.151 1 1 0 0 1 0-.696 10.75 10.75 0 0 1 4.446-5.143\" /> <path d=\"m2 2 20 20\" />");
        builder.AddComponentParameter(2, "Title", Messages.Settings.Filter);
        builder.AddComponentParameter(3, "Subtitle", Messages.Settings.FilterNote);
        builder.AddComponentParameter(4, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenComponent<Switch>(0);
            trailing.AddComponentParameter(1, "IsOn", Session.FiltersObjectionable);
            // The session flag is written straight from the switch; the page re-renders after the
            // callback.
            trailing.AddComponentParameter(2, "IsOnChanged",
                EventCallback.Factory.Create<bool>(this, (bool value) => { Session.FiltersObjectionable = value; }));
            trailing.AddComponentParameter(3, "Label", Messages.Settings.Filter);
            trailing.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Support mail, abuse report, support page, terms and privacy policy rows, all shown as plain
    /// links.
    /// </summary>
    private RenderFragment HelpGroup => builder =>
    {
        builder.OpenComponent<SettingsGroup>(0);
        builder.AddComponentParameter(1, "Title", Messages.Settings.Help);
        builder.AddComponentParameter(2, "Note", Messages.Settings.HelpNote);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(rows =>
        {
            rows.OpenComponent<SettingRow>(0);
            rows.AddComponentParameter(1, "Shape",
                "<path d=\"m22 7-8.991 5.727a2 2 0 0 1-2.009 0L2 7\" /> <rect x=\"2\" y=\"4\" width=\"20\" height=\"16\" rx=\"2\" />");
            rows.AddComponentParameter(2, "Title", Messages.Settings.WriteSupport);
            // On phones the mail address moves into the subtitle, and the value slot stays empty.
            // Wider layouts show it as the row value.
            rows.AddComponentParameter(3, "Subtitle", WindowSize.IsPhone ? SupportMail : null);
            rows.AddComponentParameter(4, "Value", WindowSize.IsPhone ? null : SupportMail);
            rows.AddComponentParameter(5, "Href", "mailto:support@chatapp.example");
            rows.CloseComponent();

            rows.OpenComponent<SettingRow>(6);
            rows.AddComponentParameter(7, "Shape",
                "<path d=\"M4 22V4a1 1 0 0 1 .4-.8A6 6 0 0 1 8 2c3 0 5 2 7.333 2q2 0 3.067-.8A1 1 0 0 1 20 4v10a1 1 0 0 1-.4.8A6 6 0 0 1 16 16c-3 0-5-2-8-2a6 6 0 0 0-4 1.528\" />");
            rows.AddComponentParameter(8, "Title", Messages.Settings.ReportAbuse);
            rows.AddComponentParameter(9, "Subtitle", Messages.Settings.ReportAbuseNote);
            rows.AddComponentParameter(10, "IsDanger", true);
            rows.AddComponentParameter(11, "Href", "mailto:support@chatapp.example?subject=Report%20abuse");
            rows.CloseComponent();

            rows.OpenComponent<SettingRow>(12);
            rows.AddComponentParameter(13, "Shape",
                "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M9.09 9a3 3 0 0 1 5.83 1c0 2-3 3-3 3\" /> <path d=\"M12 17h.01\" />");
            rows.AddComponentParameter(14, "Title", Messages.Settings.SupportPage);
            rows.AddComponentParameter(15, "Href", "https://chatapp.example/support");
            rows.CloseComponent();

            rows.OpenComponent<SettingRow>(16);
            rows.AddComponentParameter(17, "Shape",
                "<path d=\"M6 22a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h8a2.4 2.4 0 0 1 1.704.706l3.588 3.588A2.4 2.4 0 0 1 20 8v12a2 2 0 0 1-2 2z\" /> <path d=\"M14 2v5a1 1 0 0 0 1 1h5\" /> <path d=\"M10 9H8\" /> <path d=\"M16 13H8\" /> <path d=\"M16 17H8\" />");
            rows.AddComponentParameter(18, "Title", Messages.Settings.Terms);
            rows.AddComponentParameter(19, "Href", "https://chatapp.example/terms");
            rows.CloseComponent();

            rows.OpenComponent<SettingRow>(20);
            rows.AddComponentParameter(21, "Shape",
                "<path d=\"M18 11V6a2 2 0 0 0-2-2a2 2 0 0 0-2 2\" /> <path d=\"M14 10V4a2 2 0 0 0-2-2a2 2 0 0 0-2 2v2\" /> <path d=\"M10 10.5V6a2 2 0 0 0-2-2a2 2 0 0 0-2 2v8\" /> <path d=\"M18 8a2 2 0 1 1 4 0v6a8 8 0 0 1-8 8h-2c-2.8 0-4.5-.86-5.99-2.34l-3.6-3.6a2 2 0 0 1 2.83-2.82L7 15\" />");
            rows.AddComponentParameter(22, "Title", Messages.Settings.PrivacyPolicy);
            rows.AddComponentParameter(23, "Href", "https://chatapp.example/privacy");
            rows.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Auto-lock delay picker. Its options come from the session, and the chosen value is written
    /// back to LockAfter.
    /// </summary>
    private RenderFragment AutoLockRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<rect width=\"18\" height=\"11\" x=\"3\" y=\"11\" rx=\"2\" ry=\"2\" /> <path d=\"M7 11V7a5 5 0 0 1 10 0v4\" />");
        builder.AddComponentParameter(2, "Title", Messages.Protection.AutoLock);
        builder.AddComponentParameter(3, "Subtitle", Messages.Protection.AutoLockNote);
        builder.AddComponentParameter(4, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenComponent<Picker<TimeSpan>>(0);
            trailing.AddComponentParameter(1, "Options", Session.LockChoices);
            trailing.AddComponentParameter(2, "Value", Session.LockAfter);
            trailing.AddComponentParameter(3, "ValueChanged",
                EventCallback.Factory.Create<TimeSpan>(this, (TimeSpan after) => { Session.LockAfter = after; }));
            // Each option is labelled through LockChoice, which capitalises the LockText phrase.
            trailing.AddComponentParameter(4, "Text", (Func<TimeSpan, string>)LockChoice);
            trailing.AddComponentParameter(5, "Label", Messages.Protection.AutoLock);
            trailing.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Locks immediately. The async session method is the callback itself, so it is awaited before
    /// the page re-renders.
    /// </summary>
    private RenderFragment LockNowRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<rect width=\"18\" height=\"11\" x=\"3\" y=\"11\" rx=\"2\" ry=\"2\" /> <path d=\"M7 11V7a5 5 0 0 1 10 0v4\" />");
        builder.AddComponentParameter(2, "Title", Messages.Settings.LockNow);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.LockNowAsync));
        builder.CloseComponent();
    };

    /// <summary>
    /// Hidden entirely when the device reports no biometry, so nothing can open the biometrics
    /// sheet in that case.
    /// </summary>
    private RenderFragment BiometricsRow => builder =>
    {
        if (Session.Biometry == BiometryKind.None)
        {
            return;
        }
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<path d=\"M3 7V5a2 2 0 0 1 2-2h2\" /> <path d=\"M17 3h2a2 2 0 0 1 2 2v2\" /> <path d=\"M21 17v2a2 2 0 0 1-2 2h-2\" /> <path d=\"M7 21H5a2 2 0 0 1-2-2v-2\" /> <path d=\"M8 14s1.5 2 4 2 4-2 4-2\" /> <path d=\"M9 9h.01\" /> <path d=\"M15 9h.01\" />");
        builder.AddComponentParameter(2, "Title", BiometricsTitle);
        builder.AddComponentParameter(3, "Subtitle", BiometricsNote);
        builder.AddComponentParameter(4, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenComponent<Switch>(0);
            trailing.AddComponentParameter(1, "IsOn", Session.UsesBiometrics);
            // The switch reflects Session.UsesBiometrics; ToggleBiometrics decides whether a
            // change needs the passcode sheet.
            trailing.AddComponentParameter(2, "IsOnChanged",
                EventCallback.Factory.Create<bool>(this, ToggleBiometrics));
            trailing.AddComponentParameter(3, "Label", BiometricsTitle);
            trailing.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Shows whether a duress code is set. A click opens the management sheet when a code exists
    /// and the entry sheet when it does not.
    /// </summary>
    private RenderFragment DuressRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<path d=\"M20 13c0 5-3.5 7.5-7.66 8.95a1 1 0 0 1-.67-.01C7.5 20.5 4 18 4 13V6a1 1 0 0 1 1-1c2 0 4.5-1.2 6.24-2.72a1.17 1.17 0 0 1 1.52 0C14.51 3.81 17 5 19 5a1 1 0 0 1 1 1z\" />");
        builder.AddComponentParameter(2, "Title", Messages.Protection.Duress);
        builder.AddComponentParameter(3, "Subtitle", Messages.Protection.DuressLead);
        builder.AddComponentParameter(4, "Value",
            Session.HasDuressCode ? Messages.Protection.DuressSet : Messages.Protection.DuressUnset);
        // The chosen sheet is decided at click time from the session's current state.
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _sheet = Session.HasDuressCode ? Pending.DuressSet : Pending.Duress;
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// The guest row follows the duress row's pattern: the value shows set or unset, and a click
    /// opens either the management sheet or the entry sheet.
    /// </summary>
    private RenderFragment GuestRow => builder =>
    {
        // Only a session that keeps its own identity can have a guest profile row.
        if (!KeepsOwnIdentity)
        {
            return;
        }
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<path d=\"M16 21v-2a4 4 0 0 0-4-4H6a4 4 0 0 0-4 4v2\" /> <path d=\"M16 3.128a4 4 0 0 1 0 7.744\" /> <path d=\"M22 21v-2a4 4 0 0 0-3-3.87\" /> <circle cx=\"9\" cy=\"7\" r=\"4\" />");
        builder.AddComponentParameter(2, "Title", Messages.Guest.Title);
        builder.AddComponentParameter(3, "Subtitle", Messages.Guest.RowNote);
        builder.AddComponentParameter(4, "Value",
            Session.HasGuestProfile ? Messages.Protection.DuressSet : Messages.Protection.DuressUnset);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _sheet = Session.HasGuestProfile ? Pending.GuestSet : Pending.Guest;
        }));
        builder.CloseComponent();
    };

    /// <summary>Temporary-session row, disabled while no temporary session can start.</summary>
    private RenderFragment TemporaryRow => builder =>
    {
        // Same identity rule as the guest row: linked-only hosts and linked devices render nothing
        // here.
        if (!KeepsOwnIdentity)
        {
            return;
        }
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape", TimerShape);
        builder.AddComponentParameter(2, "Title", Messages.Temporary.Title);
        builder.AddComponentParameter(3, "Subtitle", Messages.Temporary.RowNote);
        builder.AddComponentParameter(4, "Value", Messages.Temporary.Off);
        // The row is still rendered but disabled while the session cannot start a temporary
        // session.
        builder.AddComponentParameter(5, "IsDisabled", !Session.CanStartTemporary);
        builder.AddComponentParameter(6, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sheet = Pending.Temporary; }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Danger zone of a temporary session, where ending the session takes the place of erasing.
    /// </summary>
    private RenderFragment TemporaryDangerGroup => builder =>
    {
        builder.OpenComponent<SettingsGroup>(0);
        builder.AddComponentParameter(1, "Title", Messages.Settings.DangerZone);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(rows =>
        {
            rows.OpenComponent<SettingRow>(0);
            // Only phones show an icon on the end-session row.
            rows.AddComponentParameter(1, "Shape", WindowSize.IsPhone ? TimerShape : null);
            rows.AddComponentParameter(2, "Title", Messages.Temporary.EndRow);
            rows.AddComponentParameter(3, "Subtitle", Messages.Temporary.EndRowNote);
            rows.AddComponentParameter(4, "IsDanger", true);
            rows.AddComponentParameter(5, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sheet = Pending.TemporaryEnd; }));
            rows.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Erase-after-failures row. On: off requires the passcode. Off: on without one.
    /// </summary>
    private RenderFragment EraseAfterRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<path d=\"M2.586 17.414A2 2 0 0 0 2 18.828V21a1 1 0 0 0 1 1h3a1 1 0 0 0 1-1v-1a1 1 0 0 1 1-1h1a1 1 0 0 0 1-1v-1a1 1 0 0 1 1-1h.172a2 2 0 0 0 1.414-.586l.814-.814a6.5 6.5 0 1 0-4-4z\" /> <circle cx=\"16.5\" cy=\"7.5\" r=\".5\" fill=\"currentColor\" />");
        builder.AddComponentParameter(2, "Title", Messages.Passcode.EraseAfterFailures);
        builder.AddComponentParameter(3, "Subtitle", Messages.Passcode.EraseAfterFailuresNoteOn);
        builder.AddComponentParameter(4, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenComponent<Switch>(0);
            trailing.AddComponentParameter(1, "IsOn", Session.ErasesAfterFailures);
            // The switch shows the session flag; ToggleErasing turns it on at once but routes
            // turning it off through the passcode sheet.
            trailing.AddComponentParameter(2, "IsOnChanged",
                EventCallback.Factory.Create<bool>(this, ToggleErasing));
            trailing.AddComponentParameter(3, "Label", Messages.Passcode.EraseAfterFailures);
            trailing.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Danger zone for full sessions, with a single erase row that opens the final erase sheet.
    /// </summary>
    private RenderFragment DangerGroup => builder =>
    {
        builder.OpenComponent<SettingsGroup>(0);
        builder.AddComponentParameter(1, "Title", Messages.Settings.DangerZone);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(rows =>
        {
            rows.OpenComponent<SettingRow>(0);
            // As with the temporary danger row, only phones show an icon.
            rows.AddComponentParameter(1, "Shape", WindowSize.IsPhone
                ? "<path d=\"M10 11v6\" /> <path d=\"M14 11v6\" /> <path d=\"M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6\" /> <path d=\"M3 6h18\" /> <path d=\"M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2\" />"
                : null);
            rows.AddComponentParameter(2, "Title", Messages.Settings.EraseAll);
            rows.AddComponentParameter(3, "Subtitle", Messages.Settings.EraseNote);
            rows.AddComponentParameter(4, "IsDanger", true);
            rows.AddComponentParameter(5, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sheet = Pending.Erase; }));
            rows.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Switch bound directly to the session's relay-only calls flag.
    /// </summary>
    private RenderFragment RelayRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<path d=\"M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 6.392 6.384\" />");
        builder.AddComponentParameter(2, "Title", Messages.Settings.RelayOnly);
        builder.AddComponentParameter(3, "Subtitle", Messages.Settings.RelayOnlyNote);
        builder.AddComponentParameter(4, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenComponent<Switch>(0);
            trailing.AddComponentParameter(1, "IsOn", Session.CallsThroughRelayOnly);
            trailing.AddComponentParameter(2, "IsOnChanged",
                EventCallback.Factory.Create<bool>(this, (bool value) => { Session.CallsThroughRelayOnly = value; }));
            trailing.AddComponentParameter(3, "Label", Messages.Settings.RelayOnly);
            trailing.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Wake-signal switch. Unlike the other switches it goes through an async session call.
    /// </summary>
    private RenderFragment WakeRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<path d=\"M10.268 21a2 2 0 0 0 3.464 0\" /> <path d=\"M3.262 15.326A1 1 0 0 0 4 17h16a1 1 0 0 0 .74-1.673C19.41 13.956 18 12.499 18 8A6 6 0 0 0 6 8c0 4.499-1.411 5.956-2.738 7.326\" />");
        builder.AddComponentParameter(2, "Title", Messages.Settings.Wake);
        builder.AddComponentParameter(3, "Subtitle", Messages.Settings.WakeNote);
        builder.AddComponentParameter(4, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenComponent<Switch>(0);
            trailing.AddComponentParameter(1, "IsOn", Session.WakeSignals);
            // The callback returns the session task, so the EventCallback awaits it before
            // re-rendering, and the switch then shows the updated WakeSignals value.
            trailing.AddComponentParameter(2, "IsOnChanged", EventCallback.Factory.Create<bool>(this,
                (Func<bool, Task>)((bool value) => Session.AllowWakeAsync(value, CancellationToken.None))));
            trailing.AddComponentParameter(3, "Label", Messages.Settings.Wake);
            trailing.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Switch bound directly to the session's typing indicator flag.
    /// </summary>
    private RenderFragment TypingRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<path d=\"M2.992 16.342a2 2 0 0 1 .094 1.167l-1.065 3.29a1 1 0 0 0 1.236 1.168l3.413-.998a2 2 0 0 1 1.099.092 10 10 0 1 0-4.777-4.719\" /> <path d=\"M8 12h.01\" /> <path d=\"M12 12h.01\" /> <path d=\"M16 12h.01\" />");
        builder.AddComponentParameter(2, "Title", Messages.Settings.Typing);
        builder.AddComponentParameter(3, "Subtitle", Messages.Settings.TypingNote);
        builder.AddComponentParameter(4, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenComponent<Switch>(0);
            trailing.AddComponentParameter(1, "IsOn", Session.ShowsTyping);
            trailing.AddComponentParameter(2, "IsOnChanged",
                EventCallback.Factory.Create<bool>(this, (bool value) => { Session.ShowsTyping = value; }));
            trailing.AddComponentParameter(3, "Label", Messages.Settings.Typing);
            trailing.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// The default lifetime of new messages; TimeSpan.Zero in the picker stands for off.
    /// </summary>
    private RenderFragment LifetimeRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape", TimerShape);
        builder.AddComponentParameter(2, "Title", Messages.Protection.DefaultLifetime);
        builder.AddComponentParameter(3, "Subtitle", Messages.Protection.DefaultLifetimeNote);
        builder.AddComponentParameter(4, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenComponent<Picker<TimeSpan>>(0);
            trailing.AddComponentParameter(1, "Options", Lifetimes);
            // A null default lifetime shows as zero, the picker's off option.
            trailing.AddComponentParameter(2, "Value", Session.DefaultLifetime ?? TimeSpan.Zero);
            trailing.AddComponentParameter(3, "ValueChanged",
                EventCallback.Factory.Create<TimeSpan>(this, ChooseLifetime));
            trailing.AddComponentParameter(4, "Text", (Func<TimeSpan, string>)LifetimeText);
            trailing.AddComponentParameter(5, "Label", Messages.Protection.DefaultLifetime);
            trailing.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Picker options copied from the lifetime sheet with null turned into zero, so off can be a
    /// TimeSpan option. A new list is built on every read.
    /// </summary>
    private static IReadOnlyList<TimeSpan> Lifetimes =>
        new List<TimeSpan>(Chats.LifetimeSheet.Lifetimes.Select(lifetime => lifetime ?? TimeSpan.Zero));

    /// <summary>Blocked-contacts row with the count taken from the archive.</summary>
    private RenderFragment BlockedRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M4.929 4.929 19.07 19.071\" />");
        builder.AddComponentParameter(2, "Title", Messages.Settings.Blocked);
        // Formatted in the current culture. The value is the cached count, refreshed only by
        // CountBlockedAsync.
        builder.AddComponentParameter(3, "Value", _blocked.ToString(CultureInfo.CurrentCulture));
        builder.AddComponentParameter(4, "Href", SettingsSections.Href(SettingsSection.Blocked));
        builder.CloseComponent();
    };

    /// <summary>
    /// Theme mode control: a picker with a mode icon on phones, and a segmented control with the
    /// palette icon elsewhere. Both offer the same options and labels.
    /// </summary>
    private RenderFragment ModeRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape", WindowSize.IsPhone
            ? "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M12 18a6 6 0 0 0 0-12v12z\" />"
            : PaletteShape);
        builder.AddComponentParameter(2, "Title", Messages.Settings.Appearance);
        builder.AddComponentParameter(3, "Trailing", (RenderFragment)(trailing =>
        {
            // Each branch uses its own sequence numbers, so switching layout replaces the control
            // instead of diffing one into the other.
            if (WindowSize.IsPhone)
            {
                trailing.OpenComponent<Picker<ThemeMode>>(0);
                trailing.AddComponentParameter(1, "Options", Themes);
                trailing.AddComponentParameter(2, "Value", Appearance.Theme);
                // The task from ChooseAsync is discarded, so the callback returns, and the page
                // re-renders, without waiting for the theme change to finish.
                trailing.AddComponentParameter(3, "ValueChanged",
                    EventCallback.Factory.Create<ThemeMode>(this, (ThemeMode theme) => { _ = Appearance.ChooseAsync(theme); }));
                trailing.AddComponentParameter(4, "Text", (Func<ThemeMode, string>)ThemeText);
                trailing.AddComponentParameter(5, "Label", Messages.Settings.Appearance);
                trailing.CloseComponent();
            }
            else
            {
                trailing.OpenComponent<Segmented<ThemeMode>>(6);
                trailing.AddComponentParameter(7, "Options", Themes);
                trailing.AddComponentParameter(8, "Value", Appearance.Theme);
                trailing.AddComponentParameter(9, "ValueChanged",
                    EventCallback.Factory.Create<ThemeMode>(this, (ThemeMode theme) => { _ = Appearance.ChooseAsync(theme); }));
                trailing.AddComponentParameter(10, "Text", (Func<ThemeMode, string>)ThemeText);
                trailing.AddComponentParameter(11, "Label", Messages.Settings.Appearance);
                trailing.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    private RenderFragment ChatBackgroundRow => builder =>
    {
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<rect width=\"18\" height=\"18\" x=\"3\" y=\"3\" rx=\"2\" ry=\"2\" /> <circle cx=\"9\" cy=\"9\" r=\"2\" /> <path d=\"m21 15-3.086-3.086a2 2 0 0 0-2.828 0L6 21\" />");
        builder.AddComponentParameter(2, "Title", Messages.Settings.ChatBackground);
        builder.AddComponentParameter(3, "Subtitle", Messages.Settings.ChatBackgroundNote);
        builder.AddComponentParameter(4, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenComponent<Switch>(0);
            trailing.AddComponentParameter(1, "IsOn", Appearance.HasChatBackground);
            // As with the theme mode, the background change is started and not awaited.
            trailing.AddComponentParameter(2, "IsOnChanged",
                EventCallback.Factory.Create<bool>(this, (bool isOn) => { _ = Appearance.UseChatBackgroundAsync(isOn); }));
            trailing.AddComponentParameter(3, "Label", Messages.Settings.ChatBackground);
            trailing.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Devices row. Value tells how many devices are linked.
    /// </summary>
    private RenderFragment DevicesRow => builder =>
    {
        // Row linking to the devices page, with a value summarising linked devices.
        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Shape",
            "<path d=\"M18 5a2 2 0 0 1 2 2v8.526a2 2 0 0 0 .212.897l1.068 2.127a1 1 0 0 1-.9 1.45H3.62a1 1 0 0 1-.9-1.45l1.068-2.127A2 2 0 0 0 4 15.526V7a2 2 0 0 1 2-2z\" /> <path d=\"M20.054 15.987H3.946\" />");
        builder.AddComponentParameter(2, "Title", Messages.Devices.Row);
        builder.AddComponentParameter(3, "Value", DevicesText);
        builder.AddComponentParameter(4, "Href", "/devices");
        builder.CloseComponent();
    };

    /// <summary>
    /// Device count summary for DevicesRow.
    /// </summary>
    private string DevicesText
    {
        get
        {
            var linked = Session.Devices?.Linked.Count;
            // No device list and zero linked devices both give the alone text. Otherwise the count
            // is appended after a space: with 2 linked devices the result is the linked text
            // followed by " 2".
            return linked is null or 0 ? Messages.Devices.RowAlone
                : $"{Messages.Devices.RowWithLinked} {linked}";
        }
    }

    /// <summary>
    /// A sample chat over the wallpaper, drawn in the chosen palette.
    /// </summary>
    private RenderFragment ThemeSample => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-1 rounded-[16px] border border-solid border-tint/8 bg-linear-to-b from-chat-bg-1 via-chat-bg-3 to-chat-bg-2 px-[13px] pt-[18px] pb-4");
        // The sample is decorative, so it is hidden from assistive technology and the palette
        // buttons carry the meaning.
        builder.AddAttribute(2, "aria-hidden", "true");

        // Incoming bubble with a tail drawn by an absolutely positioned SVG on its lower left; the
        // final outgoing bubble has a mirrored tail on the right.
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "relative mb-0.5 self-start rounded-[15px] bg-bubble-in px-2.5 py-1.5 text-message text-label");
        builder.AddContent(5, Messages.Settings.ThemeSampleIn);
        builder.OpenElement(6, "svg");
        builder.AddAttribute(7, "class", "absolute bottom-0 -left-1 size-[11.5px] fill-bubble-in");
        builder.AddAttribute(8, "viewBox", "0 0 11.48 11.48");
        builder.OpenElement(9, "path");
        builder.AddAttribute(10, "d", "M6.56 0C6.56 5.74 4.1 9.02 0 11.48C4.92 11.48 9.02 9.02 11.48 4.92L6.56 0Z");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "self-end rounded-[15px] bg-bubble-out px-2.5 py-1.5 text-message text-on-accent");
        builder.AddContent(13, Messages.Settings.ThemeSampleOut);
        builder.CloseElement();

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "relative self-end rounded-[15px] bg-bubble-out px-2.5 py-1.5 text-message text-on-accent");
        builder.AddContent(16, Messages.Settings.ThemeSampleOutLast);
        builder.OpenElement(17, "svg");
        builder.AddAttribute(18, "class", "absolute -right-1 bottom-0 size-[11.5px] fill-bubble-out");
        builder.AddAttribute(19, "viewBox", "0 0 11.48 11.48");
        builder.OpenElement(20, "path");
        builder.AddAttribute(21, "d", "M4.92 0C4.92 5.74 7.38 9.02 11.48 11.48C6.56 11.48 2.46 9.02 0 4.92L4.92 0Z");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// The palettes as a radio group. Each button carries its palette number in `data-palette`.
    /// </summary>
    private RenderFragment Palettes => builder =>
    {
        // A labelled radio group of palette buttons, followed by a note.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "flex flex-col gap-2.5");
        builder.AddAttribute(2, "aria-labelledby", "palette-title");

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "id", "palette-title");
        builder.AddAttribute(5, "class", "m-0 text-body font-semibold text-label-secondary");
        builder.AddContent(6, Messages.Settings.ThemePalette);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "role", "radiogroup");
        builder.AddAttribute(9, "aria-labelledby", "palette-title");
        builder.AddAttribute(10, "class", "grid grid-cols-[repeat(auto-fill,minmax(100px,1fr))] gap-x-3 gap-y-3.5");
        // One button per palette that Appearance exposes. Sequence numbers repeat inside the loop,
        // and the key below tells the diff which button is which.
        foreach (var palette in Appearance.Palettes)
        {
            // The palette equal to Appearance.Palette gets aria-checked, a thicker accent border,
            // the check badge and an accented caption.
            var isChosen = palette == Appearance.Palette;
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "role", "radio");
            builder.AddAttribute(14, "aria-checked", isChosen ? "true" : "false");
            builder.AddAttribute(15, "data-palette", palette);
            builder.AddAttribute(16, "class", "focus-ring group flex cursor-pointer flex-col items-center gap-1.5 rounded-[14px] border-0 bg-transparent p-0 font-sans");
            // Each iteration captures its own palette, so each button chooses its own. The
            // returned task is awaited before the page re-renders.
            builder.AddAttribute(17, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Appearance.ChoosePaletteAsync(palette)));
            // Keying by palette lets the renderer match buttons across renders even if the palette
            // list changes order or length.
            builder.SetKey(palette);

            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "relative block h-[72px] w-full rounded-[14px] border-solid bg-linear-to-b from-chat-bg-1 via-chat-bg-3 to-chat-bg-2 transition " +
                (isChosen ? "border-2 border-accent" : "border border-tint/8 group-hover:border-tint/20"));
            // Static miniature bubbles inside the swatch; they take their colours from the
            // palette's bubble classes.
            builder.AddMarkupContent(20,
                "<span class=\"absolute top-3.5 left-2.5 h-3.5 w-12 rounded-[7px] bg-bubble-in\"></span>\r\n                        <span class=\"absolute right-2.5 bottom-3.5 h-4 w-[58px] rounded-[8px] bg-bubble-out\"></span>");
            // The check badge is added only to the chosen swatch.
            if (isChosen)
            {
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "absolute top-2 right-2 grid size-4 place-items-center rounded-full bg-accent text-on-accent");
                builder.OpenComponent<Icon>(23);
                builder.AddComponentParameter(24, "Shape", "<path d=\"M20 6 9 17l-5-5\" />");
                builder.AddComponentParameter(25, "Class", "size-2.5");
                builder.AddComponentParameter(26, "Stroke", 3.5);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "text-subheadline " + (isChosen ? "font-semibold text-accent" : "text-label-secondary"));
            // Caption is the palette number formatted into the same text used by the phone theme
            // row's value.
            builder.AddContent(29, Messages.Format(Messages.Settings.ThemeNumber, palette));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(30, "p");
        builder.AddAttribute(31, "class", "m-0 text-subheadline text-label-secondary");
        builder.AddContent(32, Messages.Settings.ThemeNote);
        builder.CloseElement();

        builder.CloseElement();
    };
}
