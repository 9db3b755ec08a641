/*
 * Shows an address inside a sheet-style Dialog as a QR code and as grouped text, with copy and
 * share buttons. The Address parameter wins, and the session's address is the fallback; with
 * neither, the dialog body is empty. Both buttons call global JS functions with the address's
 * Display text, and copying flips a flag that changes the button label until the sheet is closed.
 */
using Pelratix.Client.Sessions;
using Pelratix.Core.Identities;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Chats;

public class AddressSheet : ComponentBase
{
    /// <summary>
    /// Reset whenever the parent passes IsOpen false, so reopening the sheet shows Copy again.
    /// </summary>
    private bool _isCopied;

    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Parameter]
    public Address? Address { get; set; }

    [Parameter]
    public string? Title { get; set; }

    [Parameter]
    public string? Note { get; set; }

    [Inject]
    private Session Session { get; set; } = default!;

    [Inject]
    private IJSRuntime Script { get; set; } = default!;

    protected override void OnParametersSet()
    {
        if (IsOpen is false)
            _isCopied = false;
    }

    // The given address when there is one, otherwise the one on this device.

    private Address? Shown => Address ?? Session.Address;

    private static string Lines(Address address) =>
        AddressLines.Of(address);

    /// <summary>
    /// The flag is set only after the JS call returns, so a failed copy leaves the label unchanged.
    /// </summary>
    private async Task CopyAsync()
    {
        await Script.InvokeVoidAsync("pelratix.copy", Shown?.Display);
        _isCopied = true;
    }

    private Task ShareAsync() => Script.InvokeVoidAsync(
        "pelratix.share", Shown?.Display
    ).AsTask();

    /// <summary>
    /// Falls back to the default title, and the parent's OnClose is rewrapped with this component
    /// as receiver.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Dialog>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "IsSheet", true);
        builder.AddComponentParameter(3, "Title", Title ?? Messages.Settings.YourAddress);
        builder.AddComponentParameter(4, "CloseLabel", Messages.Common.Close);
        builder.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder content)
    {
        // With no address, the title and close control still render but the body stays empty.
        if (Shown is not { } address)
            return;

        content.OpenElement(7, "div");
        content.AddAttribute(8, "class", "mx-auto size-[220px] shrink-0 rounded-[22px] bg-white p-3");
        content.OpenComponent<Qr>(9);
        // Display is used for both the encoded text and the accessible label, while Symbols seeds
        // the code.
        content.AddComponentParameter(10, "Text", address.Display);
        content.AddComponentParameter(11, "Seed", address.Symbols);
        content.AddComponentParameter(12, "Label", address.Display);
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(14, "p");
        // ltr direction and bidi isolation keep the address reading left to right inside
        // right-to-left layouts.
        content.AddAttribute(15, "class", "m-0 text-center font-code text-mono-title whitespace-pre-line text-label [unicode-bidi:isolate]");
        content.AddAttribute(16, "dir", "ltr");
        content.AddAttribute(17, "aria-label", address.Display);
        content.AddContent(18, Lines(address));
        content.CloseElement();

        content.OpenElement(20, "div");
        content.AddAttribute(21, "class", "grid grid-cols-2 gap-2");
        content.OpenComponent<Button>(22);
        content.AddComponentParameter(23, "IsMedium", true);
        content.AddComponentParameter(24, "IsWide", true);
        content.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
        // The label fragment is rebuilt on each render, so it follows _isCopied.
        content.AddAttribute(26, "ChildContent", (RenderFragment)(label =>
            label.AddContent(27, _isCopied ? Messages.Common.Copied : Messages.Common.Copy)));
        content.CloseComponent();
        content.OpenComponent<Button>(29);
        content.AddComponentParameter(30, "IsMedium", true);
        content.AddComponentParameter(31, "IsWide", true);
        content.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShareAsync));
        content.AddAttribute(33, "ChildContent", (RenderFragment)(label =>
            label.AddContent(34, Messages.Common.Share)));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(36, "p");
        content.AddAttribute(37, "class", "m-0 text-center text-callout text-label-secondary");
        // Falls back to the default note when the parent gives none.
        content.AddContent(38, Note ?? Messages.Common.AddressRevealsNothing);
        content.CloseElement();
    }
}
