using Pelratix.Client.Media;
using Pelratix.Client.Relay;
using Pelratix.Client.Sessions;
using Pelratix.Core.Calls;
using Pelratix.Core.Telephony;
using Pelratix.UI.Chats;
using Pelratix.UI.Design;
using Button = Pelratix.UI.Design.Button;
using Pelratix.UI.Entry;
using Pelratix.UI.Platform.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Layout;

public class Shell : LayoutComponentBase, IDisposable
{
    private ErrorBoundary? _boundary;
    private DotNetObjectReference<Shell>? _owner;

    /// <summary>
    /// Whether the list pane shows Calls rather than Chats.
    /// </summary>
    private bool _isAtCalls;

    [Inject]
    private Session Session { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private CallMedia CallMedia { get; set; } = null!;

    [Inject]
    private GroupMedia GroupMedia { get; set; } = null!;

    [Inject]
    private Photos Photos { get; set; } = null!;

    [Inject]
    private Pelratix.Client.Media.CallSounds CallSounds { get; set; } = null!;

    [Inject]
    private LetterArrivals LetterArrivals { get; set; } = null!;

    [Inject]
    private Calls.CallPresentation Presentation { get; set; } = null!;

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    [Inject]
    private SharedFiles Shared { get; set; } = null!;

    private bool IsOpen => Session.Stage == Stage.Open;

    /// <summary>The route, without the query: the first segments say which place this is.</summary>
    private string[] Here => Navigation.ToBaseRelativePath(Navigation.Uri).Split('?', 2)[0].Split('/');

    /// <summary>Whether the route is the temporary page, which stands alone.</summary>
    private bool IsAlone => Here is ["temporary"];

    private string Mode =>
        !IsOpen || IsAlone ? "solo" :
        Here is ["chats" or "calls"] ? "at-list" :
        null!;

    /// <summary>Whether the call on the stage has something to show, which decides between a video and a voice call.</summary>
    private bool HasVideo =>
        Shown is Call { HasVideo: true, IsOver: false } call && call.State != CallState.Ringing ||
        Shown is GroupCall group && group.HasVideo && !group.IsOver && group.State == GroupCallState.Joined;

    /// <summary>The call the stage is showing full: a live call decides alone, an ended one only when nothing is live.</summary>
    private object? Shown =>
        Session.Telephone?.Current is { IsOver: false } call ? (Presentation.ViewOf(call) == Calls.CallShown.Full ? call : null) :
        Session.Conference?.Current is { IsOver: false } group ? (Presentation.ViewOf(group) == Calls.CallShown.Full ? group : null) :
        Session.Telephone?.Current is { } shadowed && Presentation.ViewOf(shadowed) == Calls.CallShown.Full ? shadowed :
        Session.Conference?.Current is { } ended && Presentation.ViewOf(ended) == Calls.CallShown.Full ? ended :
        null;

    /// <summary>The identifier in the route that names a row (the contact, the group, or the call's correspondent).</summary>
    private string Selected => Here is [var place, var id, ..]
        && place is "chat" or "contact" or "verify" or "calls" or "group"
            ? id : null!;

    /// <summary>Whether the share arrived while the person was still unlocking, so it is offered once there is something to put it in.</summary>
    private bool _isShelfDue = true;

    /// <summary>Whether the session was open when last heard from, so that an erase sends the page back to the start.</summary>
    private bool _wasOpen;

    public void Dispose()
    {
        Session.Changed -= OnChanged;
        Presentation.Changed -= OnChanged;
        CallMedia.Changed -= OnChanged;
        GroupMedia.Changed -= OnChanged;
        Navigation.LocationChanged -= OnLocationChanged;
        Shared.Offered -= OnShared;
        _owner?.Dispose();
    }

    /// <summary>Called by the platform when the person unfocuses the window or puts the application away.</summary>
    [JSInvokable]
    public Task Leave() => Session.LeaveAsync();

    /// <summary>Called by the platform when the application is in view again, or opens in a new page.</summary>
    [JSInvokable]
    public Task Return() => Session.ReturnAsync();

    protected override void OnInitialized()
    {
        FollowPlace();
        _wasOpen = IsOpen;
        Session.Changed += OnChanged;
        Presentation.Changed += OnChanged;
        CallMedia.Changed += OnChanged;
        GroupMedia.Changed += OnChanged;
        Navigation.LocationChanged += OnLocationChanged;
        CallSounds.Listen();
        LetterArrivals.Listen();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _owner = DotNetObjectReference.Create(this);
            await Script.InvokeVoidAsync("pelratix.lockKeys", _owner);
            Shared.Offered += OnShared;
            await ShelveAsync();
        }

        // A share offered while the person has still to unlock is accepted ONCE they are in, and then put beside what they were doing.
        if (!IsOpen)
            _isShelfDue = true;
        else if (_isShelfDue && Here is ["chats"])
        {
            _isShelfDue = false;
            await OfferSharedAsync();
        }
    }

    /// <summary>The share arrived beside the running page, so it is put away at once.</summary>
    private void OnShared() => _ = InvokeAsync(ShelveAsync);

    /// <summary>
    /// Puts what the platform left away for the chat that will take it.
    /// </summary>
    private async Task ShelveAsync()
    {
        var offered = Shared.Take();
        if (offered.Count == 0)
            return;

        var streams = new List<Stream>();
        try
        {
            var files = new List<object>();
            foreach (var file in offered)
            {
                try
                {
                    var stream = file.Open();
                    streams.Add(stream);
                    files.Add(new { file.Name, file.MediaType, Data = new DotNetStreamReference(stream, leaveOpen: true) });
                }
                catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
                {
                    // One file the platform could not read does not cost the others.
                }
            }

            if (files.Count is 0)
                return;

            await Script.InvokeVoidAsync("pelratix.shelf.put", files);
        }
        catch (JSException)
        {
            return;
        }
        finally
        {
            // Only once the page has read them.
            foreach (var stream in streams)
                await stream.DisposeAsync();
        }

        if (IsOpen)
            Navigation.NavigateTo("/share");
        else
            _isShelfDue = true;
    }

    /// <summary>Asks the page whether anything was put there, which it keeps for one that did not take it.</summary>
    private async Task OfferSharedAsync()
    {
        try
        {
            if (await Script.InvokeAsync<bool>("pelratix.shelf.has"))
                Navigation.NavigateTo("/share");
        }
        catch (JSException)
        {
            // The files remain on the shelf until they can be offered.
        }
    }

    private void OnChanged() => _ = InvokeAsync(() =>
    {
        var at = Navigation.ToBaseRelativePath(Navigation.Uri);

        // The originals leave with the session that could open them.
        if (Session.Stage != Stage.Open)
            _ = Photos.ForgetAsync();

        if (Session.Stage is Stage.Locked && !at.StartsWith("unlock", StringComparison.Ordinal))
            Navigation.NavigateTo("/unlock", forceLoad: false, replace: true);
        else if (Session.Stage is Stage.Welcome && Session.WasUnlinked
            && !at.StartsWith("unlinked", StringComparison.Ordinal) && !at.StartsWith("link", StringComparison.Ordinal))
            Navigation.NavigateTo("/unlinked", forceLoad: false, replace: true);
        else if (Session.Stage is Stage.Welcome && _wasOpen)
            Navigation.NavigateTo("/", forceLoad: false, replace: true);
        _wasOpen = IsOpen;

        StateHasChanged();
    });

    /// <summary>The person's answer to the system saying no, which is a circumstance and not an outcome.</summary>
    private void AcknowledgeRefusal()
    {
        CallMedia.Acknowledge();
        GroupMedia.Acknowledge();
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs change)
    {
        _boundary?.Recover();
        FollowPlace();
        StateHasChanged();
    }

    private void FollowPlace()
    {
        if (Here is ["calls", ..])
        {
            _isAtCalls = true;
            return;
        }

        if (Here is ["chats"] || !IsOpen)
            _isAtCalls = false;
    }

    private void Recover() => _boundary?.Recover();

    private static RenderFragment UnderTopBar { get; } = builder =>
    {
        builder.OpenComponent<Calls.CallReturn>(0);
        builder.CloseComponent();
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<CascadingValue<RenderFragment>>(0);
        __builder.AddComponentParameter(1, "Name", "UnderTopBar");
        __builder.AddComponentParameter(2, "Value", UnderTopBar);
        __builder.AddComponentParameter(3, "IsFixed", true);
        __builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(5, "div");
            __builder2.AddAttribute(6, "class", "shell " + Mode);
            __builder2.AddAttribute(7, "data-shell");
            __builder2.AddAttribute(8, "b-hxpx9euvoz");

            if (IsOpen && !IsAlone)
            {
                __builder2.OpenElement(9, "aside");
                __builder2.AddAttribute(10, "class", "pane-list");
                __builder2.AddAttribute(11, "data-pane", "list");
                __builder2.AddAttribute(12, "b-hxpx9euvoz");
                if (_isAtCalls)
                {
                    __builder2.OpenComponent<Calls.CallList>(13);
                    __builder2.AddComponentParameter(14, "Selected", Selected);
                    __builder2.CloseComponent();
                }
                else
                {
                    __builder2.OpenComponent<ChatList>(15);
                    __builder2.AddComponentParameter(16, "Selected", Selected);
                    __builder2.CloseComponent();
                }
                __builder2.CloseElement();
            }

            __builder2.OpenElement(17, "main");
            __builder2.AddAttribute(18, "class", "pane-main");
            __builder2.AddAttribute(19, "data-pane", "main");
            __builder2.AddAttribute(20, "b-hxpx9euvoz");
            __builder2.OpenComponent<ErrorBoundary>(21);
            __builder2.AddAttribute(22, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(23, Body)));
            __builder2.AddAttribute(24, "ErrorContent", (RenderFragment<Exception>)(context => __builder3 =>
            {
                __builder3.OpenElement(25, "div");
                __builder3.AddAttribute(26, "class", "failed");
                __builder3.AddAttribute(27, "role", "alert");
                __builder3.AddAttribute(28, "b-hxpx9euvoz");
                __builder3.OpenElement(29, "p");
                __builder3.AddAttribute(30, "class", "failed-text");
                __builder3.AddAttribute(31, "b-hxpx9euvoz");
                __builder3.AddContent(32, Messages.Common.Failed);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(33, "\r\n                    ");
                __builder3.OpenComponent<Button>(34);
                __builder3.AddComponentParameter(35, "Kind", ButtonKind.Soft);
                __builder3.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create(this, Recover));
                __builder3.AddAttribute(37, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(38, Messages.Common.TryAgain)));
                __builder3.CloseComponent();
                __builder3.CloseElement();
            }));
            __builder2.AddComponentReferenceCapture(39, value => _boundary = (ErrorBoundary)value);
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(40, "\r\n    ");

            __builder2.OpenElement(41, "aside");
            __builder2.AddAttribute(42, "class", "pane-call " + (HasVideo ? "video" : null));
            __builder2.AddAttribute(43, "data-pane", "call");
            __builder2.AddAttribute(44, "b-hxpx9euvoz");

            var shown = Shown;
            if (shown is Call call)
            {
                __builder2.OpenComponent<Calls.CallScreen>(45);
                __builder2.AddComponentParameter(46, "Call", call);
                __builder2.AddComponentParameter(47, "OnDismiss", EventCallback.Factory.Create(this, () => Presentation.Dismiss(call.Id)));
                __builder2.AddComponentParameter(48, "OnMinimise", EventCallback.Factory.Create(this, () => Presentation.Minimise(call)));
                __builder2.SetKey(call.Id);
                __builder2.CloseComponent();
            }
            else if (shown is GroupCall group)
            {
                __builder2.OpenComponent<Calls.GroupCallScreen>(49);
                __builder2.AddComponentParameter(50, "Call", group);
                __builder2.AddComponentParameter(51, "OnDismiss", EventCallback.Factory.Create(this, () => Presentation.Dismiss(group.Id)));
                __builder2.AddComponentParameter(52, "OnMinimise", EventCallback.Factory.Create(this, () => Presentation.Minimise(group)));
                __builder2.SetKey(group.Id);
                __builder2.CloseComponent();
            }

            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();

        __builder.AddMarkupContent(53, "\r\n\r\n");
        __builder.OpenComponent<Calls.CallLayer>(54);
        __builder.CloseComponent();
        __builder.AddMarkupContent(55, "\r\n");
        __builder.OpenComponent<LetterBanner>(56);
        __builder.CloseComponent();
        __builder.AddMarkupContent(57, "\r\n\r\n");
        __builder.OpenComponent<BurnerWarning>(58);
        __builder.CloseComponent();

        if (Session.Update is { IsRequired: true } update)
        {
            __builder.OpenComponent<UpdateRequired>(59);
            __builder.AddComponentParameter(60, "Update", update);
            __builder.CloseComponent();
        }

        __builder.OpenComponent<Sheet>(61);
        __builder.AddComponentParameter(62, "IsOpen", CallMedia.IsRefused || GroupMedia.IsRefused);
        __builder.AddComponentParameter(63, "OnClose", EventCallback.Factory.Create(this, AcknowledgeRefusal));
        __builder.AddComponentParameter(64, "Title", Messages.Calls.NoMedia);
        __builder.AddComponentParameter(65, "Description", Messages.Calls.NoMediaLead);
        __builder.AddAttribute(66, "Actions", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<Button>(67);
            __builder2.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create(this, AcknowledgeRefusal));
            __builder2.AddAttribute(69, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(70, Messages.Common.Understood)));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
