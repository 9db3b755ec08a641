/*
 * Renders a compact status bar for a minimised one-to-one call without video, or for a minimised
 * joined group call. The bar shows the call's name and elapsed time, plus a button that restores
 * the full view. Changed events from the presentation and the session resolve missing names
 * through the archive and then re-render. A one-second timer re-renders while a bar is visible so
 * the time advances. Names are cached, so each peer or group is looked up at most once while its
 * entry stays cached.
 */
using Pelratix.Client.Sessions;
using Pelratix.Core.Calls;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Calls;

public class CallReturn : ComponentBase, IDisposable
{
    /// <summary>
    /// The cache is keyed by Peer.Symbols for calls and by Group.ToString() for meetings. Entries
    /// are never removed. A missing contact stores Peer.Short, and a missing group stores an empty
    /// string.
    /// </summary>
    private readonly Dictionary<string, string> _names = [];
    private ITimer? _ticker;
    [Inject] private Session Session { get; set; } = null!;
    [Inject] private CallPresentation Presentation { get; set; } = null!;

    private Core.Calls.Call? MinimisedCall
    {
        get
        {
            Core.Calls.Call? current = Session.Telephone?.Current;
            // Video calls never produce a bar here, even when the presentation reports them
            // minimised.
            return current is null || current.HasVideo || Presentation.ViewOf(current) != CallShown.Minimised
                ? null
                : current;
        }
    }

    private Core.Telephony.GroupCall? MinimisedMeeting
    {
        get
        {
            Core.Telephony.GroupCall? current = Session.Conference?.Current;
            return current is null || Presentation.ViewOf(current) != CallShown.Minimised ? null : current;
        }
    }

    private (string Name, string Timer)? Bar
    {
        get
        {
            Core.Calls.Call? call = MinimisedCall;
            Core.Telephony.GroupCall? meeting = MinimisedMeeting;

            // The one-to-one call is checked first, so it takes precedence if both qualify.
            if (call is not null)
            {
                // Until NameAsync has filled the cache, the key is missing and Peer.Short is
                // shown.
                string name = _names.GetValueOrDefault(call.Peer.Symbols) ?? call.Peer.Short;
                return (name, CallText.Progress(call, Session.Clock.GetUtcNow()));
            }

            if (meeting is not null)
            {
                string name = _names.GetValueOrDefault(meeting.Group.ToString()) ?? string.Empty;
                // If ConnectedAt is null, the span is now minus now, which is zero. If the call
                // connected 90 seconds ago, the span is 90 seconds.
                return (name, Times.Duration(Session.Clock.GetUtcNow() - (meeting.ConnectedAt ?? Session.Clock.GetUtcNow())));
            }

            return null;
        }
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        // Unsubscribing stops later Changed events from scheduling renders on a disposed
        // component.
        Presentation.Changed -= OnChanged;
        Session.Changed -= OnChanged;
        _ticker?.Dispose();
    }

    protected override void OnInitialized()
    {
        Presentation.Changed += OnChanged;
        Session.Changed += OnChanged;
        // The timer first fires after one second and then repeats every second. Its callback runs
        // outside the renderer, so it marshals through InvokeAsync and renders only while a bar
        // exists.
        _ticker = Session.Clock.CreateTimer(_ =>
            _ = InvokeAsync(() =>
            {
                if (Bar is not null)
                {
                    StateHasChanged();
                }
            }),
            null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Names are resolved before rendering so a stored contact or group title can appear instead of
    /// the fallback.
    /// </summary>
    protected override Task OnParametersSetAsync() => NameAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // No minimised call qualifies, so the component emits no markup at all.
        if (Bar is not { } bar)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex h-11 w-full items-center gap-2 rounded-[22px] border border-solid border-white/12 bg-(--a-water-bg-elevated) pr-[7px] pl-4 font-sans text-body text-label shadow-[var(--g-shadow-panel)]");
        builder.AddAttribute(2, "role", "status");
        builder.AddMarkupContent(3, "<span class=\"size-2 shrink-0 rounded-full bg-success\" aria-hidden=\"true\"></span>\r\n        ");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "min-w-0 truncate text-left");
        builder.AddContent(6, bar.Name);
        builder.AddMarkupContent(7, " ·");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n        ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "-ml-1 inline-flex shrink-0 items-center gap-1 tabular-nums");
        builder.OpenComponent<Glass.Icon>(11);
        builder.AddComponentParameter(12, "Shape", "<rect width=\"18\" height=\"11\" x=\"3\" y=\"11\" rx=\"2\" ry=\"2\" /> <path d=\"M7 11V7a5 5 0 0 1 10 0v4\" />");
        builder.AddComponentParameter(13, "Class", "size-3 shrink-0");
        builder.CloseComponent();
        builder.AddContent(14, bar.Timer);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n        ");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "focus-ring ml-auto h-[30px] shrink-0 cursor-pointer rounded-[15px] border-0 bg-accent px-3.5 font-sans text-callout font-semibold text-on-accent transition hover:bg-accent-hover active:scale-97");
        // Restore clears the minimised id and raises Changed. OnChanged then re-renders, and Bar
        // becomes null, so this bar disappears.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Presentation.Restore));
        builder.AddContent(20, Messages.Calls.ReturnToCall);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void OnChanged()
    {
        // Archive lookups can throw. They are routed to DispatchExceptionAsync so the failure
        // reaches the component's error handling instead of vanishing with the discarded task.
        _ = InvokeAsync(async () =>
        {
            try
            {
                await NameAsync();
                StateHasChanged();
            }
            catch (Exception error)
            {
                await DispatchExceptionAsync(error);
            }
        });
    }

    private async Task NameAsync()
    {
        Core.Ports.IArchive? archive = Session.Archive;
        // Without an archive nothing is cached, and Bar falls back to Peer.Short or an empty name.
        if (archive is null)
        {
            return;
        }

        Core.Calls.Call? call = MinimisedCall;
        if (call is not null && !_names.ContainsKey(call.Peer.Symbols))
        {
            // CancellationToken.None means the lookup runs to completion even if the component is
            // disposed meanwhile.
            Core.Conversations.Contact? contact = await archive.ContactAsync(call.Peer, CancellationToken.None);
            _names[call.Peer.Symbols] = contact?.Title ?? call.Peer.Short;
        }

        Core.Telephony.GroupCall? meeting = MinimisedMeeting;
        if (meeting is not null && !_names.ContainsKey(meeting.Group.ToString()))
        {
            Core.Conversations.Group? group = await archive.GroupAsync(meeting.Group, CancellationToken.None);
            _names[meeting.Group.ToString()] = group?.Name ?? string.Empty;
        }
    }
}
