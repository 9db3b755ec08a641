/*
 * Shows a notice that the server offers a newer build, for each version until the user dismisses
 * it. Shown reads the session's update and hides it when the update is missing, marked required,
 * or equal to the version stored under the dismissed key. Depending on the host, the action is
 * either a button that reloads through script or a link to the update page in a new tab. The
 * component re-renders on session changes and unsubscribes on disposal.
 */
using Pelratix.Client.Preferences;
using Pelratix.Client.Relay;
using Pelratix.Client.Sessions;
using Pelratix.UI.Entry;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Chats;

/// <summary>
/// Tells an installed PWA its server runs a newer build — once per version, dismissibly. A web
/// page is updated by a reload, not by an app store; this is the notice that that is possible.
/// </summary>
public class UpdateBanner : ComponentBase, IDisposable
{
    /// <summary>The settings key that remembers the version already shown.</summary>
    public const string DismissedKey = "dismissed-update";

    [Inject]
    private Session Session { get; set; } = null!;

    [Inject]
    private ISettings Settings { get; set; } = null!;

    [Inject]
    private HostKind Host { get; set; } = null!;

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    private AppUpdate? Shown
    {
        get
        {
            var update = Session.Update;
            // Dismissal compares exact version strings, so a later version reappears even after an
            // earlier one was dismissed.
            return update is null || update.IsRequired || update.Version == Settings.Get(DismissedKey)
                ? null
                : update;
        }
    }

    /// <summary>Whether a reload, rather than a link, installs the new build on this host.</summary>
    private bool IsReload => UpdateLinks.IsReload(Host);

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Session.Changed -= OnChanged;
    }

    protected override void OnInitialized() => Session.Changed += OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing at all is rendered when no update should be shown.
        if (Shown is not { } update) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shrink-0 px-2 pb-2 phone:px-[11px]");
        builder.AddAttribute(2, "data-update");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex h-10 items-center gap-2.5 rounded-[16px] bg-tint/8 pr-1 pl-3 shadow-[inset_0_0_0_1px_var(--g-edge)] phone:h-[49px] phone:gap-3 phone:rounded-[20px] phone:pl-4");
        // The status role lets assistive technology announce the notice without moving focus.
        builder.AddAttribute(5, "role", "status");
        builder.OpenComponent<Icon>(6);
        builder.AddComponentParameter(7, "Shape", "<path d=\"M12 15V3\" /> <path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\" /> <path d=\"m7 10 5 5 5-5\" />");
        builder.AddComponentParameter(8, "Class", "size-4 shrink-0 text-accent phone:size-5");
        builder.AddComponentParameter(9, "Stroke", 2.25);
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\r\n            ");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "min-w-0 flex-1 truncate text-body");
        builder.AddContent(13, Messages.Format(Messages.Update.Available, update.Version));
        builder.CloseElement();
        if (IsReload)
        {
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "focus-ring shrink-0 cursor-pointer rounded-[8px] border-0 bg-transparent px-1.5 py-1 font-sans text-body font-semibold text-accent hover:bg-tint/8");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
            builder.AddContent(18, Messages.Update.Action);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(19, "a");
            builder.AddAttribute(20, "href", UpdateLinks.Of(update));
            builder.AddAttribute(21, "target", "_blank");
            // noopener keeps the new tab from getting a handle back to this page.
            builder.AddAttribute(22, "rel", "noopener");
            builder.AddAttribute(23, "class", "focus-ring shrink-0 rounded-[8px] px-1.5 py-1 text-body font-semibold text-accent no-underline hover:bg-tint/8");
            builder.AddContent(24, Messages.Update.Action);
            builder.CloseElement();
        }
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "focus-ring grid size-8 shrink-0 cursor-pointer place-items-center rounded-full border-0 bg-transparent p-0 text-label-secondary transition hover:bg-tint/10 phone:size-10");
        builder.AddAttribute(28, "aria-label", Messages.Common.Close);
        builder.AddAttribute(29, "title", Messages.Common.Close);
        // The update captured at render time is dismissed, so the version stored is the one the
        // user saw.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dismiss(update)));
        builder.OpenComponent<Icon>(31);
        builder.AddComponentParameter(32, "Shape", "<path d=\"M18 6 6 18\" /> <path d=\"m6 6 12 12\" />");
        builder.AddComponentParameter(33, "Class", "size-3.5 phone:size-4");
        builder.AddComponentParameter(34, "Stroke", 2.5);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Session changes can arrive off the renderer's context, so the re-render goes through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// After this handler, the EventCallback re-renders the component, and Shown now returns null
    /// for this version.
    /// </summary>
    private void Dismiss(AppUpdate update) => Settings.Set(DismissedKey, update.Version);

    /// <summary>
    /// AsTask turns the interop ValueTask into the Task that the click callback expects.
    /// </summary>
    private Task ReloadAsync() => Script.InvokeVoidAsync("pelratix.reload").AsTask();
}
