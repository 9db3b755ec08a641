using Pelratix.UI.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Settings;

/// <summary>
/// What holds a settings screen: the sections beside it on a wider window, the one it belongs under marked; on a
/// phone the screen alone, whose own list leads to the others.
/// </summary>
public class SettingsFrame : ComponentBase, IDisposable
{
    /// <summary>The section shown; a sub-section marks the tab it belongs under.</summary>
    [Parameter] public SettingsSection Section { get; set; }

    /// <summary>Whether the screen has a route of its own rather than a settings section's.</summary>
    [Parameter] public bool IsOwnScreen { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private WindowSize WindowSize { get; set; } = default!;

    private static IReadOnlyList<(SettingsSection Section, string Label, string Href)> Tabs =>
    [
        (SettingsSection.General, Messages.Settings.General, SettingsSections.Href(SettingsSection.General)),
        (SettingsSection.Protection, Messages.Protection.Title, SettingsSections.Href(SettingsSection.Protection)),
        (SettingsSection.Privacy, Messages.Settings.Privacy, SettingsSections.Href(SettingsSection.Privacy)),
        (SettingsSection.Appearance, Messages.Settings.Appearance, SettingsSections.Href(SettingsSection.Appearance)),
        (SettingsSection.Devices, Messages.Devices.Title, SettingsSections.Href(SettingsSection.Devices)),
    ];

    public void Dispose() => WindowSize.Changed -= OnChanged;

    protected override void OnInitialized() => WindowSize.Changed += OnChanged;

    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (WindowSize.IsPhone)
        {
            builder.AddContent(13, ChildContent);
            return;
        }

        var tab = SettingsSections.TabOf(Section);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex h-full min-h-0 w-full");
        builder.OpenElement(2, "nav");
        builder.AddAttribute(3, "class", "flex w-[200px] shrink-0 flex-col gap-0.5 p-2");
        builder.AddAttribute(4, "aria-label", Messages.Settings.Title);
        foreach (var (section, label, href) in Tabs)
        {
            builder.OpenElement(5, "a");
            builder.AddAttribute(6, "href", href);
            builder.AddAttribute(7, "aria-current", section == tab ? "page" : null);
            builder.AddAttribute(8, "class", "focus-ring rounded-[8px] px-3 py-1.5 text-body text-label no-underline aria-[current=page]:bg-tint/12");
            builder.AddContent(9, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "min-h-0 min-w-0 flex-1 overflow-y-auto");
        builder.AddContent(12, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}
