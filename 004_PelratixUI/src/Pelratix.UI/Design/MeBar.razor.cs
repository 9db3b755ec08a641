/*
 * Renders the bottom bar as a footer holding one row: a 36-pixel Moon face seeded from Seed, a
 * text block with Label above Address, then two icon buttons that hand their clicks to OnQr and
 * OnSettings. IsWide only adds a second CSS class to the footer. Every OpenElement or
 * OpenComponent must be closed in reverse order, so the last two CloseElement calls end the row
 * and then the footer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Design;

/// <summary>The bottom bar: the signed-in occupant's face, label and address,
/// with the QR code and settings actions beside it.</summary>
public class MeBar : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public required string Seed { get; set; }

    [Parameter]
    [EditorRequired]
    public required string Address { get; set; }

    [Parameter]
    [EditorRequired]
    public required string Label { get; set; }

    [Parameter]
    public bool IsWide { get; set; }

    [Parameter]
    public EventCallback OnQr { get; set; }

    [Parameter]
    public EventCallback OnSettings { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that Blazor diffs by, so each call site keeps its
        // own constant number; gaps in the numbering are harmless.
        builder.OpenElement(0, "footer");
        // Concatenating null adds nothing, so a narrow bar gets "me " with a trailing space and a
        // wide one gets "me wide".
        builder.AddAttribute(1, "class", "me " + (IsWide ? "wide" : null));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "me-row");

        builder.OpenComponent<Moon>(6);
        builder.AddComponentParameter(7, "Seed", Seed);
        builder.AddComponentParameter(8, "Size", 36);
        builder.CloseComponent();

        // Literal whitespace between inline items can render as a visible gap, so removing it may
        // change spacing.
        builder.AddMarkupContent(9, "\r\n        ");

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "texts");

        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "label one-line");
        builder.AddContent(16, Label);
        builder.CloseElement();

        builder.AddMarkupContent(17, "\r\n            ");

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "addr one-line");
        builder.AddContent(21, Address);
        builder.CloseElement();

        // Closes the texts span, putting the buttons beside the text block rather than inside it.
        builder.CloseElement();

        builder.AddMarkupContent(22, "\r\n        ");

        builder.OpenComponent<IconButton>(23);
        builder.AddComponentParameter(24, "Glyph", Glyph.Qr);
        builder.AddComponentParameter(25, "Label", Messages.Common.QrCode);
        builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create(this, OnQr));
        builder.CloseComponent();

        builder.AddMarkupContent(27, "\r\n        ");

        builder.OpenComponent<IconButton>(28);
        builder.AddComponentParameter(29, "Glyph", Glyph.Settings);
        builder.AddComponentParameter(30, "Label", Messages.Settings.Title);
        builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create(this, OnSettings));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }
}
