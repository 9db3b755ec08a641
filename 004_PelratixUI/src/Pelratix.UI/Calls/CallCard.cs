/*
 * Renders a contact's call card as a Blazor component, building its render tree by hand. `Symbols`
 * is parsed into an `Address` on every read of `Peer`. `LoadAsync` fills `_contact` and `_rows`
 * from `Session.Archive`. It runs whenever parameters are set, and again from `OnChanged` when
 * `Session.Revision` differs from the stored `_revision`. `OnInitialized` subscribes to
 * `Session.Changed` and `Dispose` unsubscribes. The render reads the loaded state to draw a
 * header, four action tiles (two dial through `CallMedia`, two link to the verify and chat routes)
 * and an optional recent-calls list.
 */
namespace Pelratix.UI.Calls;

using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.UI.Glass;

/// <summary>
/// کارت تماس برای یک مخاطب:
/// سربرگ نام و آواتار، اقدام‌های اصلی «تماس صوتی و
/// تصویری»، ورود به تأیید هویت و گفت‌وگو، و فهرست
/// آخرین تماس‌های فقط مخاطب.
/// </summary>
public class CallCard : ComponentBase, IDisposable
{
    /// <summary>کلید مخاطب به صورت متن</summary>
    [Parameter, EditorRequired]
    public string Symbols { get; set; } = string.Empty;

    /// <summary>
    /// `Session` supplies the archive, clock, revision counter, change event and the live
    /// `Telephone` and `Conference` calls that `CanCall` inspects.
    /// </summary>
    [Inject] private Session Session { get; set; } = default!;
    [Inject] private CallMedia Calls { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private Layout.WindowSize WindowSize { get; set; } = default!;

    /// <summary>نسخهٔ نشستی که آخرین بار خوانده شد</summary>
    private int _revision = -1;

    /// <summary>
    /// Stays null until a load succeeds, or when the archive returns no contact. While null, the
    /// header omits the verification line and the verify tile is marked `aria-disabled`.
    /// </summary>
    private Contact? _contact;
    /// <summary>
    /// Starts empty, so a render before the first load skips the recent section entirely.
    /// </summary>
    private IReadOnlyList<CallDay> _rows = [];

    /// <summary>
    /// Shared by all four tiles. The `aria-disabled` variants matter for the anchor tiles, which
    /// cannot use the `disabled` attribute; they remove pointer events so the verify link is not
    /// clickable.
    /// </summary>
    private const string Tile =
        "focus-ring disabled-dim flex h-[54px] min-w-0 cursor-pointer flex-col items-center " +
        "justify-center gap-1 rounded-[12px] border-0 bg-tint/8 p-0 font-sans text-subheadline " +
        "font-medium text-label shadow-[inset_0_0_0_1px_rgb(255_255_255/0.10)] transition " +
        "hover:bg-tint/12 active:scale-97 aria-disabled:pointer-events-none " +
        "aria-disabled:opacity-40 phone:h-[68px] phone:rounded-[15px]";

    /// <summary>کلاس کاشی‌هایی که پیوند هستند</summary>
    private const string LinkTile = Tile + " no-underline";

    /// <summary>کلاس نماد کاشی‌ها</summary>
    private const string TileIcon = "size-[18px] text-accent phone:size-[22px]";

    /// <summary>
    /// The shape constants are SVG child markup passed as the `Shape` parameter of `Icon`.
    /// `VerifiedShape` is used both in the header and on the verify tile.
    /// </summary>
    private const string VerifiedShape =
        "<path d=\"M3.85 8.62a4 4 0 0 1 4.78-4.77 4 4 0 0 1 6.74 0 4 4 0 0 1 4.78 4.78 4 4 0 0 1 0 6.74 " +
        "4 4 0 0 1-4.77 4.78 4 4 0 0 1-6.75 0 4 4 0 0 1-4.78-4.77 4 4 0 0 1 0-6.76Z\" /> " +
        "<path d=\"m16 9-5.5 5.5L8 12\" />";

    private const string WarningShape =
        "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <line x1=\"12\" x2=\"12\" y1=\"8\" y2=\"12\" /> " +
        "<line x1=\"12\" x2=\"12.01\" y1=\"16\" y2=\"16\" />";

    private const string PhoneShape =
        "<path d=\"M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2" +
        "A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 " +
        "14 14 0 0 0 6.392 6.384\" />";

    private const string VideoShape =
        "<path d=\"m16 13 5.223 3.482a.5.5 0 0 0 .777-.416V7.87a.5.5 0 0 0-.752-.432L16 10.5\" /> " +
        "<rect x=\"2\" y=\"6\" width=\"14\" height=\"12\" rx=\"2\" />";

    private const string ChatShape =
        "<path d=\"M2.992 16.342a2 2 0 0 1 .094 1.167l-1.065 3.29a1 1 0 0 0 1.236 1.168l3.413-.998" +
        "a2 2 0 0 1 1.099.092 10 10 0 1 0-4.777-4.719\" />";

    /// <summary>آخرین تماس‌هایی که در فهرست قابل دیدن‌اند</summary>
    private const int Shown = 20;

    /// <summary>
    /// Falls back to `default(Address)` when `Symbols` does not parse, so `Title`, `Display` and
    /// dialing then use that default value instead of throwing.
    /// </summary>
    private Address Peer => Address.TryParse(Symbols, out Address address) ? address : default;

    /// <summary>True وقتی دفترچه نام واقعی فراهم کرده است</summary>
    private bool IsNamed => !string.IsNullOrWhiteSpace(_contact?.Name);

    /// <summary>عنوان: نام مخاطب یا کلید کوتاه</summary>
    private string Title => _contact?.Title ?? Peer.Short;

    /// <summary>True وقتی تماسی هم اکنون ممکن است</summary>
    private bool CanCall
        => _contact?.BlockedAt.HasValue != true
            && Session.Telephone?.Current is not { IsOver: false }
            && Session.Conference?.Current is not { IsOver: false };

    /// <summary>متن وضعیت تأیید هویت</summary>
    private string VerifiedText
        => _contact?.VerifiedAt is { } at
            ? Messages.Contact.VerifiedOn + " " + (at.ToLocalTime().Date
                == Session.Clock.GetUtcNow().ToLocalTime().Date
                    ? Messages.Contact.VerifiedToday
                    : Words.Times.Day(at))
            : Messages.Common.Unverified;

    /// <summary>نام کوتاه روزِ یک زمان نسبت به اکنون</summary>
    public static string DayOf(DateTimeOffset at, DateTimeOffset now)
    {
        // Compares local calendar dates, not elapsed hours. For example, a call at 23:30 yesterday
        // seen at 00:10 today yields `Yesterday` even though only 40 minutes passed.
        DateTime day = at.ToLocalTime().Date;
        DateTime today = now.ToLocalTime().Date;

        if (day == today)
        {
            return Messages.Common.Today;
        }

        if (day == today.AddDays(-1))
        {
            return Messages.Common.Yesterday;
        }

        // With today on the 10th, `today.AddDays(-7)` is the 3rd. A call on the 4th is later than
        // that and gets its weekday name in the current culture. A call on the 3rd or earlier gets
        // `Words.Times.Day`. A date after today also falls into the weekday branch.
        return day > today.AddDays(-7)
            ? CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(day.DayOfWeek)
            : Words.Times.Day(day);
    }

    /// <summary>لغو اشتراک رویداد تغییر نشست</summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        // Removing the handler stops the session from keeping this component alive and calling
        // `OnChanged` after disposal.
        Session.Changed -= OnChanged;
    }

    /// <summary>اشتراک در رویداد تغییر نشست</summary>
    protected override void OnInitialized() => Session.Changed += OnChanged;

    /// <summary>نام و فهرست آن مخاطب</summary>
    protected override Task OnParametersSetAsync() => LoadAsync();

    /// <summary>رسم کارت: سربرگ، کاشی‌های اقدام و فهرست آخرین تماس‌ها</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor's diff can match frames between
        // renders. Header uses 9–33, actions 34–76 and recent 77–104, so the three helpers never
        // reuse each other's numbers.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class",
            "relative flex h-full min-h-0 w-full flex-col overflow-y-auto font-sans text-label " +
            "phone:bg-linear-135 phone:from-chat-bg-1 phone:via-chat-bg-3 phone:to-chat-bg-2");
        // Refers to the `call-card-name` id given to the heading in `BuildHeader`.
        builder.AddAttribute(2, "aria-labelledby", "call-card-name");

        // The back button appears only in the phone layout and navigates to `/calls`.
        if (WindowSize.IsPhone)
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "absolute top-[calc(12px+var(--safe-top))] left-4 z-10");
            builder.OpenComponent<BackButton>(5);
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class",
            "m-auto flex w-full max-w-[420px] flex-col px-4 py-10 phone:max-w-none " +
            "phone:pt-[calc(64px+var(--safe-top))] phone:pb-[calc(24px+var(--safe-bottom))]");

        BuildHeader(builder);
        BuildActions(builder);

        // The recent panel and its heading are omitted, not shown empty, when no rows were loaded.
        if (_rows.Count > 0)
        {
            BuildRecent(builder);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>آواتار، نام، کلید و وضعیت تأیید هویت</summary>
    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex flex-col items-center text-center");

        // The avatar is seeded with the raw `Symbols` text and is 110 pixels on phones, 88
        // otherwise.
        builder.OpenComponent<Moon>(11);
        builder.AddComponentParameter(12, "Seed", Symbols);
        builder.AddComponentParameter(13, "Size", WindowSize.IsPhone ? 110 : 88);
        builder.CloseComponent();

        builder.OpenElement(15, "h2");
        builder.AddAttribute(16, "id", "call-card-name");
        // A real name gets the large bold style; otherwise `Title` fell back to `Peer.Short`,
        // which uses the code font.
        builder.AddAttribute(17, "class",
            "m-0 mt-2.5 max-w-full truncate phone:mt-3 " + (IsNamed ? "text-title1 font-bold" : "font-code text-title3"));
        builder.AddContent(18, Title);
        builder.CloseElement();

        builder.OpenElement(20, "p");
        builder.AddAttribute(21, "class",
            "m-0 mt-1 max-w-full truncate font-code text-callout text-label-secondary phone:mt-1.5");
        builder.AddContent(22, Peer.Display);
        builder.CloseElement();

        // `VerifiedAt` decides the icon, its accent color and whether the whole line uses the
        // warning color.
        if (_contact is { } contact)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class",
                "m-0 mt-1 inline-flex items-center gap-1 text-callout phone:mt-1.5 "
                + (contact.VerifiedAt.HasValue ? "text-label-secondary" : "text-warning"));
            AddIcon(
                builder,
                25,
                contact.VerifiedAt.HasValue ? VerifiedShape : WarningShape,
                contact.VerifiedAt.HasValue ? "size-3.5 shrink-0 text-accent" : "size-3.5 shrink-0",
                2.25);
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "inline-block first-letter:uppercase");
            // `VerifiedText` prefixes `VerifiedOn`, then uses `VerifiedToday` if the verification
            // date is today in local time, else `Words.Times.Day`. With no `VerifiedAt` it shows
            // `Unverified`.
            builder.AddContent(32, VerifiedText);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>کاشی‌های تماس صوتی، تصویری، تأیید هویت و گفت‌وگو</summary>
    private void BuildActions(RenderTreeBuilder builder)
    {
        // Computed once for both dial buttons. `CanCall` is false if the contact is blocked, or if
        // either `Telephone` or `Conference` has a `Current` call whose `IsOver` is false; a null
        // service or null current call counts as no active call.
        bool disabled = !CanCall;

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "mt-4 grid grid-cols-4 gap-2 phone:mt-5");

        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        builder.AddAttribute(38, "class", Tile);
        // Blazor drops a boolean attribute whose value is false, so enabled buttons carry no
        // `disabled` attribute.
        builder.AddAttribute(39, "disabled", disabled);
        // The returned task from `DialAsync` is awaited by the event callback, and the component
        // re-renders after it completes.
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DialAsync(false)));
        AddIcon(builder, 41, PhoneShape, TileIcon);
        builder.OpenElement(44, "span");
        builder.AddContent(45, Messages.Chats.Call);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "type", "button");
        builder.AddAttribute(49, "class", Tile);
        builder.AddAttribute(50, "disabled", disabled);
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DialAsync(true)));
        AddIcon(builder, 52, VideoShape, TileIcon);
        builder.OpenElement(55, "span");
        builder.AddContent(56, Messages.Contact.VideoAction);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(58, "a");
        // Escaping keeps every character of `Symbols` inside a single path segment of the route.
        builder.AddAttribute(59, "href", "/verify/" + Uri.EscapeDataString(Symbols));
        builder.AddAttribute(60, "class", LinkTile);
        // A null value omits the attribute, so the link becomes active only after a contact is
        // loaded.
        builder.AddAttribute(61, "aria-disabled", _contact is null ? "true" : null);
        AddIcon(builder, 62, VerifiedShape, TileIcon);
        builder.OpenElement(65, "span");
        builder.AddAttribute(66, "class", "max-w-full truncate px-1");
        builder.AddContent(67, Messages.Contact.VerifyAction);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(69, "a");
        // Unlike the verify tile, the chat link is never disabled and works even without a loaded
        // contact.
        builder.AddAttribute(70, "href", "/chat/" + Uri.EscapeDataString(Symbols));
        builder.AddAttribute(71, "class", LinkTile);
        AddIcon(builder, 72, ChatShape, TileIcon);
        builder.OpenElement(75, "span");
        builder.AddContent(76, Messages.Calls.Message);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>فهرست آخرین تماس‌های این مخاطب</summary>
    private void BuildRecent(RenderTreeBuilder builder)
    {
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class",
            "mt-4 flex flex-col overflow-hidden rounded-[12px] border border-solid border-tint/8 " +
            "bg-tint/6 pt-2 pb-1 phone:mt-5 phone:rounded-[15px]");

        builder.OpenElement(79, "h3");
        builder.AddAttribute(80, "class",
            "m-0 px-3 pb-1 text-subheadline font-semibold text-label-secondary phone:px-[15px]");
        builder.AddContent(81, Messages.Calls.Recent);
        builder.CloseElement();

        builder.OpenElement(83, "ul");
        builder.AddAttribute(84, "class", "m-0 list-none p-0");

        // Rows arrive already filtered to this peer and capped at `Shown` by `LoadAsync`.
        foreach (CallDay row in _rows)
        {
            builder.OpenElement(85, "li");
            builder.AddAttribute(86, "class",
                "flex h-[34px] items-center gap-3 px-3 text-body phone:h-[42px] phone:px-[15px]");
            // Keying by call id keeps each `li` matched to its call when newer calls push rows
            // down the list.
            builder.SetKey(row.Id);

            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class",
                "inline-block w-[72px] shrink-0 truncate font-semibold first-letter:uppercase phone:w-[88px]");
            builder.AddContent(89, row.Day);
            builder.CloseElement();

            builder.OpenElement(91, "span");
            builder.AddAttribute(92, "class",
                "flex min-w-0 flex-1 items-center gap-1.5 " + (row.IsMissed ? "text-danger" : "text-label-secondary"));
            // An explicit stroke makes this icon use sequences 93–96, which is why the next
            // element starts at 98.
            AddIcon(builder, 93, row.Shape, "size-3.5 shrink-0", 2d);
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "truncate");
            builder.AddContent(100, row.Text);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "shrink-0 text-label-secondary tabular-nums");
            builder.AddContent(104, row.Time);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>یک نماد با شکل، کلاس و در صورت نیاز ضخامت خط</summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string shape, string css, double? stroke = null)
    {
        // Each icon occupies numbers `sequence` through `sequence + 3`, so callers must leave that
        // range unused.
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Shape", shape);
        builder.AddComponentParameter(sequence + 2, "Class", css);

        // `Stroke` is passed only when given, so other icons keep the default stroke of `Icon`.
        if (stroke is { } width)
        {
            builder.AddComponentParameter(sequence + 3, "Stroke", width);
        }

        builder.CloseComponent();
    }

    /// <summary>وقتی نشست تغییر می‌کند، در صورت نیاز دوباره خوانده و رسم می‌شود</summary>
    private void OnChanged()
        => InvokeAsync(async () =>
        {
            // The work runs through `InvokeAsync` on the component's dispatcher. Errors go to
            // `DispatchExceptionAsync`, because the task returned by `InvokeAsync` is discarded
            // and its exceptions would otherwise go unobserved.
            try
            {
                // The archive is reloaded only when the revision moved; other session changes skip
                // the database reads.
                if (Session.Revision != _revision)
                {
                    await LoadAsync();
                }

                // A re-render is always requested, because `CanCall` reads live call state that
                // can change without a new revision.
                StateHasChanged();
            }
            catch (Exception error)
            {
                await DispatchExceptionAsync(error);
            }
        });

    /// <summary>نام و فهرست آخرین تماس‌ها خوانده می‌شود</summary>
    private async Task LoadAsync()
    {
        // With no archive, nothing is loaded and `_revision` stays unchanged, so a later change
        // event retries the load once an archive exists.
        if (Session.Archive is not { } archive)
        {
            return;
        }

        // The revision is recorded before the awaits. If it advances while loading, the next
        // `Changed` event sees a mismatch and loads again.
        _revision = Session.Revision;
        // `Peer` is read once so the contact lookup and the row filter use the same parsed
        // address.
        Address peer = Peer;
        _contact = await archive.ContactAsync(peer, CancellationToken.None);

        // Only the latest 100 calls across all peers are read before filtering. If 90 of them
        // involve other contacts, at most 10 rows appear here even when this peer has older calls.
        IReadOnlyList<Message> calls = await archive.CallsAsync(100, CancellationToken.None);
        DateTimeOffset now = Session.Clock.GetUtcNow();

        // Group calls are excluded and at most 20 matching calls are kept. The private `DayOf`
        // overload then turns each call into a display row.
        _rows = [.. calls.Where(call => call.Group is null && call.Peer == peer)
            .Take(Shown)
            .Select(call => DayOf(call, now))];
    }

    /// <summary>یک تماس به صورت یک سطر فهرست</summary>
    private static CallDay DayOf(Message call, DateTimeOffset now)
    {
        // `CallList.Of`, called with a null second argument, supplies the row's shape, text and
        // missed flag. The day label comes from the public `DayOf` and the time from
        // `Words.Times.Clock`.
        CallLine line = CallList.Of(call, null, now);
        return new CallDay(
            call.Id,
            DayOf(call.At, now),
            line.Shape,
            line.Text,
            line.IsMissed,
            Words.Times.Clock(call.At));
    }

    /// <summary>آغاز تماس صوتی یا تصویری به این مخاطب</summary>
    private Task DialAsync(bool video) => Calls.DialAsync(Peer, video);

    /// <summary>بازگشت به فهرست تماس‌ها</summary>
    private void Back() => Navigation.NavigateTo("/calls");

    /// <summary>یک سطر از فهرست تماس‌های این مخاطب</summary>
    private sealed record CallDay(
        Guid Id,
        string Day,
        string Shape,
        string Text,
        bool IsMissed,
        string Time);
}
