/*
 * Shows a dialog saying the mic can't be used, with buttons that depend on whether the system
 * settings can be opened from here. When they can, the user may dismiss the sheet or open the
 * settings, and opening them also closes the sheet once it finishes. Otherwise only an OK button
 * closes it. The parent owns IsOpen and is asked to close through OnClose.
 */
namespace Pelratix.UI.Chat;

using Pelratix.Client.Preferences;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Say why there is no working mic,  and offer the way to the settings.
/// </summary>
public class NoMicSheet : ComponentBase {
    /// <summary>
    /// Show it.
    /// </summary>
    [Parameter]
    public bool IsOpen { get; set; }

    /// <summary>
    /// Close it.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    [Inject] private ISystemSettings Settings { get; set; } = null!;

    /// <summary>
    /// Opens the settings first and only then asks the parent to close. If opening throws, the
    /// close request is never sent.
    /// </summary>
    private async Task OpenSettingsAsync() {
        await Settings.OpenAsync(CancellationToken.None);
        await OnClose.InvokeAsync();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<Dialog>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", Messages.Calls.NoMedia);
        // Where settings can't be opened from here, the browser variant of the lead text is shown
        // instead.
        builder.AddComponentParameter(3, "Message", Settings.CanOpen ? Messages.Dialogue.NoMicLead : Messages.Dialogue.NoMicLeadBrowser);
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.AddAttribute(5, "Buttons", (RenderFragment)AddButtons);
        builder.CloseComponent();
    }

    /// <summary>
    /// Fills the dialog's button row. The two branches use separate sequence numbers, so a change
    /// in CanOpen swaps whole buttons rather than patching one into the other.
    /// </summary>
    private void AddButtons(RenderTreeBuilder builder) {
        if (Settings.CanOpen) {
            builder.OpenComponent<Button>(6);
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, Messages.Common.NotNow)));
            builder.CloseComponent();
            // Whitespace between the two buttons, as markup would leave it.
            builder.AddMarkupContent(10, "\r\n            ");
            builder.OpenComponent<Button>(11);
            builder.AddComponentParameter(12, "Tone", ButtonTone.Primary);
            builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettingsAsync));
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, Messages.Common.OpenSettings)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<Button>(16);
        builder.AddComponentParameter(17, "Tone", ButtonTone.Primary);
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(content => content.AddContent(20, Messages.Common.Ok)));
        builder.CloseComponent();
    }
}
