using Pelratix.Client.Sessions;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.UI.Chats;
using Pelratix.UI.Design;
using Button = Pelratix.UI.Glass.Button;
using Pelratix.UI.Glass;
using Pelratix.UI.Settings;
using Pelratix.UI.Words;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Devices;

/// <summary>What a list of devices says about each of them.</summary>
public static class DeviceKinds
{
    /// <summary>The suffix a browser is marked with, and the only thing that marks one.</summary>
    private const string WebSuffix = "· Web";

    internal const string GlobeShape =
        "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M12 2a14.5 14.5 0 0 0 0 20 14.5 14.5 0 0 0 0-20\" /> <path d=\"M2 12h20\" />";

    internal const string LaptopShape =
        "<path d=\"M18 5a2 2 0 0 1 2 2v8.526a2 2 0 0 0 .212.897l1.068 2.127a1 1 0 0 1-.9 1.45H3.62a1 1 0 0 1-.9-1.45l1.068-2.127A2 2 0 0 0 4 15.526V7a2 2 0 0 1 2-2z\" /> <path d=\"M20.054 15.987H3.946\" />";

    internal const string PhoneShape =
        "<rect width=\"14\" height=\"20\" x=\"5\" y=\"2\" rx=\"2\" ry=\"2\" /> <path d=\"M12 18h.01\" />";

    /// <summary>Whether a device is a browser rather than a computer.</summary>
    /// <remarks>Guessed from the suffix of its name and nowhere else.</remarks>
    public static bool IsBrowser(Device device) =>
        device.Name.EndsWith(WebSuffix, StringComparison.Ordinal);

    /// <summary>The glyph a device is listed with, distinguishing a browser from a computer.</summary>
    public static Glyph GlyphOf(Device device) =>
        IsBrowser(device) ? Glyph.Globe : Glyph.Laptop;

    /// <summary>The shape the row's lead icon is drawn by.</summary>
    public static string ShapeOf(Device device) =>
        IsBrowser(device)
            ? GlobeShape
            : LaptopShape;

    /// <summary>The words under the list's title, saying how many may still be linked.</summary>
    public static string Caption(IReadOnlyList<Device>? linked) => linked switch
    {
        { Count: 0 } => Messages.Devices.None,
        { Count: 1 } when IsBrowser(linked[0]) => Messages.Devices.OneComputer,
        { Count: 1 } => Messages.Devices.One,
        _ => Messages.Devices.Limit
    };

    /// <summary>
    /// The word for when a device was last heard from — today, yesterday, or on a day —
    /// or <c>null</c> when it was never heard from.
    /// </summary>
    public static string? Activity(DateTimeOffset? seen, DateTimeOffset now)
    {
        if (seen is not { } at)
        {
            return null;
        }

        var day = at.ToLocalTime().Date;
        var today = now.ToLocalTime().Date;

        return day == today
            ? Messages.Devices.ActiveToday
            : day == today.AddDays(-1)
                ? Messages.Devices.ActiveYesterday
                : Messages.Format(Messages.Devices.ActiveOn, Times.Day(at));
    }
}

/// <summary>The linked devices this identity holds, linking another, and unlinking one.</summary>
/// <remarks>Unlinking asks for confirmation first and says so when it did not take.</remarks>
[Route("/devices")]
[Route("/devices/link")]
public class DevicesPage : ComponentBase, IDisposable
{
    private const string LinkShape =
        "<path d=\"M10 13a5 5 0 0 0 7.54.54l3-3a5 5 0 0 0-7.07-7.07l-1.72 1.71\" /> <path d=\"M14 11a5 5 0 0 0-7.54-.54l-3 3a5 5 0 0 0 7.07 7.07l1.71-1.71\" />";

    [Inject] private Session Session { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>The last revision this page rendered, so a change to something else costs no io.</summary>
    private int _revision = -1;

    /// <summary>
    /// When each device's latest word arrived. A device missing from the map has never been
    /// heard from.
    /// </summary>
    private IReadOnlyDictionary<DeviceId, DateTimeOffset> _seen = new Dictionary<DeviceId, DateTimeOffset>();

    /// <summary>The device the confirm sheet asks about, or <c>null</c> with nothing asked.</summary>
    private Device? _picked;

    /// <summary>Whether the last unlink of the device asked about did not take.</summary>
    private bool _isFailed;

    private IReadOnlyList<Device> Linked => Session.Devices?.Linked ?? [];

    /// <summary>Whether this identity can take another device.</summary>
    private bool CanLink => !Session.IsLinkedDevice && !Session.IsBurner
        && Linked.Count < 2;

    /// <summary>Whether the current address is the linking one, which is where the link sheet shows.</summary>
    private bool IsLinking => Navigation.ToBaseRelativePath(Navigation.Uri)
        .StartsWith("devices/link", StringComparison.Ordinal);

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Session.Changed -= OnChanged;
        Navigation.LocationChanged -= OnLocationChanged;
    }

    protected override void OnInitialized()
    {
        // Only a ready session has devices to show.
        if (Session.Stage != Stage.Open)
        {
            Navigation.NavigateTo("/", forceLoad: false, replace: true);
            return;
        }

        Session.Changed += OnChanged;
        Navigation.LocationChanged += OnLocationChanged;

        SendBackSpentLink();
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs change) =>
        InvokeAsync(() =>
        {
            SendBackSpentLink();
            StateHasChanged();
        });

    /// <summary>
    /// Leave the linking screen when nothing has been scanned to link, or when this device is
    /// itself a linked one.
    /// </summary>
    private void SendBackSpentLink()
    {
        if (IsLinking && (Session.Scanned is null || Session.IsLinkedDevice))
        {
            Navigation.NavigateTo("/devices", forceLoad: false, replace: true);
        }
    }

    /// <summary>The word for when a device was linked.</summary>
    private static string LinkedOn(Device device) =>
        $"{Messages.Devices.LinkedOn} {Times.Day(device.LinkedAt)}";

    /// <summary>The word under a device's name: when it was linked, and when it was last heard from if it was.</summary>
    private string Seen(Device device)
    {
        var present = _seen.TryGetValue(device.Id, out var seen) ? seen : (DateTimeOffset?)null;

        return DeviceKinds.Activity(present, Session.Clock.GetUtcNow()) is { } activity
            ? $"{LinkedOn(device)} · {activity}"
            : LinkedOn(device);
    }

    protected override async Task OnInitializedAsync() => await LoadSeenAsync();

    /// <summary>Read when each device's latest word arrived.</summary>
    private async Task LoadSeenAsync()
    {
        // Without an archive nothing has been heard, and the map stays as it is.
        if (Session.Archive is { } archive)
        {
            _seen = await ((IDevicesSeen)archive).DevicesSeenAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Re-render when the session changes, and reload when each device was last heard from
    /// only when the session's revision moved.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(async () =>
    {
        try
        {
            if (Session.Revision != _revision)
            {
                _revision = Session.Revision;
                await LoadSeenAsync();
            }

            StateHasChanged();
        }
        catch (Exception ex)
        {
            await DispatchExceptionAsync(ex);
        }
    });

    /// <summary>Go to scanning for a device to link.</summary>
    private void Link() => Navigation.NavigateTo("/scan?for=link", forceLoad: false, replace: false);

    /// <summary>Back to the settings screen.</summary>
    private void Back() => Navigation.NavigateTo("/settings", forceLoad: false, replace: false);

    /// <summary>Back from the linking sheet to the list.</summary>
    private void LinkDone() => Navigation.NavigateTo("/devices", forceLoad: false, replace: true);

    /// <summary>Forget which device the sheet was asking about.</summary>
    private void Close()
    {
        _picked = null;
        _isFailed = false;
    }

    /// <summary>
    /// Unlink the device asked about and close the sheet; when the unlink does not take, keep
    /// the sheet open and say so.
    /// </summary>
    private async Task UnlinkAsync()
    {
        var device = _picked;
        if (device is null)
        {
            return;
        }

        if (await Session.UnlinkAsync(device.Id, CancellationToken.None))
        {
            Close();
        }
        else
        {
            _isFailed = true;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsFrame>(0);
        builder.AddComponentParameter(1, "Section", SettingsSection.Devices);
        builder.AddComponentParameter(2, "IsOwnScreen", true);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(frame =>
        {
            frame.OpenComponent<ScreenTitle>(4);
            frame.AddComponentParameter(5, "Title", Messages.Devices.Title);
            frame.AddComponentParameter(6, "OnBack", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            frame.AddComponentParameter(7, "Class", "-mt-5 -ml-1 beside:hidden");
            frame.CloseComponent();

            if (Session.IsLinkedDevice)
            {
                frame.OpenComponent<LinkedDevicesCard>(8);
                frame.CloseComponent();
            }
            else
            {
                frame.OpenComponent<SettingsGroup>(9);
                frame.AddComponentParameter(10, "Title", Messages.Devices.Section);
                frame.AddComponentParameter(11, "Note", DeviceKinds.Caption(Linked));
                frame.AddAttribute(12, "ChildContent", (RenderFragment)(group =>
                {
                    group.OpenComponent<SettingRow>(13);
                    group.AddComponentParameter(14, "Shape", DeviceKinds.PhoneShape);
                    group.AddComponentParameter(15, "Title", Messages.Devices.ThisPhone);
                    group.AddComponentParameter(16, "Subtitle", Messages.Devices.ThisPhoneNote);
                    group.CloseComponent();

                    foreach (var device in Linked)
                    {
                        group.OpenComponent<SettingRow>(17);
                        group.AddComponentParameter(18, "Shape", DeviceKinds.ShapeOf(device));
                        group.AddComponentParameter(19, "Title", device.Name);
                        group.AddComponentParameter(20, "Subtitle", Seen(device));
                        group.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _picked = device; }));
                        group.SetKey(device.Id);
                        group.CloseComponent();
                    }
                }));
                frame.CloseComponent();
            }

            if (CanLink)
            {
                frame.OpenElement(22, "div");
                frame.AddAttribute(23, "class", "flex flex-col beside:items-start");
                frame.OpenComponent<Button>(24);
                frame.AddComponentParameter(25, "Tone", ButtonTone.Primary);
                frame.AddComponentParameter(26, "IsLarge", true);
                frame.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Link));
                frame.AddAttribute(28, "ChildContent", (RenderFragment)(label =>
                {
                    label.OpenComponent<Icon>(29);
                    label.AddComponentParameter(30, "Shape", LinkShape);
                    label.AddComponentParameter(31, "Class", "size-[18px] shrink-0");
                    label.CloseComponent();
                    label.AddContent(32, Messages.Devices.Link);
                }));
                frame.CloseComponent();
                frame.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<ConfirmSheet>(34);
        builder.AddComponentParameter(35, "IsOpen", _picked is not null);
        builder.AddComponentParameter(36, "Title", Messages.Format(Messages.Devices.UnlinkQuestion, _picked?.Name ?? string.Empty));
        builder.AddComponentParameter(37, "Description", _isFailed ? Messages.Devices.UnlinkFailed : Messages.Devices.UnlinkLead);
        builder.AddComponentParameter(38, "Confirm", Messages.Devices.UnlinkConfirm);
        builder.AddComponentParameter(39, "Glyph", (Glyph?)Glyph.LogOut);
        builder.AddComponentParameter(40, "OnConfirm", EventCallback.Factory.Create(this, UnlinkAsync));
        builder.AddComponentParameter(41, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.CloseComponent();

        builder.OpenComponent<LinkSheet>(43);
        builder.AddComponentParameter(44, "IsOpen", IsLinking);
        builder.AddComponentParameter(45, "OnDone", EventCallback.Factory.Create(this, LinkDone));
        builder.CloseComponent();
    }
}

/// <summary>The card a linked device shows instead of the device list: the phone, and this device.</summary>
public class LinkedDevicesCard : ComponentBase
{
    [Inject] private Session Session { get; set; } = default!;
    [Inject] private HostKind Host { get; set; } = default!;

    /// <summary>
    /// This device in the list, found by the key this device talks under, or <c>null</c> when
    /// that key is not known or not in the list.
    /// </summary>
    private Device? This
    {
        get
        {
            var here = Session.Correspondence?.Here.Device;
            return here is { } device
                ? Session.Devices?.Linked.FirstOrDefault(other => other.Id == device)
                : null;
        }
    }

    /// <summary>The word for when a device was linked.</summary>
    private static string LinkedOn(Device device) => $"{Messages.Devices.LinkedOn} {Times.Day(device.LinkedAt)}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsGroup>(0);
        builder.AddComponentParameter(1, "Title", Messages.Devices.Section);
        builder.AddComponentParameter(2, "Note", Messages.Devices.OnComputer);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<SettingRow>(4);
            group.AddComponentParameter(5, "Shape", DeviceKinds.PhoneShape);
            group.AddComponentParameter(6, "Title", $"{Messages.Devices.Phone} · {Messages.Devices.PrimarySuffix}");
            group.AddComponentParameter(7, "Subtitle", Messages.Devices.PhoneNote);
            group.CloseComponent();

            if (This is { } device)
            {
                group.OpenComponent<SettingRow>(8);
                group.AddComponentParameter(9, "Shape", Host.IsLinkedOnly ? DeviceKinds.GlobeShape : DeviceKinds.LaptopShape);
                group.AddComponentParameter(10, "Title", $"{device.Name} · {(Host.IsLinkedOnly ? Messages.Devices.ThisBrowserSuffix : Messages.Devices.ThisComputerSuffix)}");
                group.AddComponentParameter(11, "Subtitle", LinkedOn(device));
                group.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
