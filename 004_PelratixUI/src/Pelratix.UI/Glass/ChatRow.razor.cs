using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace Pelratix.UI.Glass;

/// <summary>
/// One conversation in the chat list: a wide pressable row — avatar, title, a subdued second line
/// of glyph and text — whose <see cref="Href"/> opens the conversation and whose
/// <see cref="OnInfo"/> is a separate control.
/// </summary>
public class ChatRow : ComponentBase
{
    /// <summary>
    /// The 23px start padding leaves room for the unseen dot, which spans 5px to 16px from the
    /// edge. Beside, the dot spans 4px to 13px inside 18px of padding.
    /// </summary>
    private const string Frame = "focus-ring-inset disabled-dim "
                               + "relative flex h-20 w-full items-center gap-3 rounded-[12.5px] pl-[23px] no-underline "
                               + "transition active:scale-[0.99] phone:press-tint beside:h-16 beside:gap-2.5 beside:rounded-[10px] beside:pl-[18px]";

    /// <summary>
    /// Filled by the element capture on the more trigger after each render, and handed to OnMore so
    /// the menu can anchor to the trigger.
    /// </summary>
    private ElementReference _more;

    /// <summary>
    /// Makes the row a <c>button</c> that runs the handler rather than a link navigating to
    /// <see cref="Href"/> — the row that opens a profile sheet rather than leaving the page.
    /// </summary>
    [Parameter]
    public EventCallback OnPress { get; set; }

    /// <summary>The row's accessible name when <see cref="OnPress"/> makes the row a button.</summary>
    [Parameter]
    public string PressLabel { get; set; }

    /// <summary>
    /// Raised when the trailing more-menu trigger is pressed; with no handler, no trigger renders.
    /// The handler receives the trigger to anchor the menu to, and whether a keyboard opened it.
    /// </summary>
    [Parameter]
    public EventCallback<MenuOpening> OnMore { get; set; }

    /// <summary>The accessible name of the trailing more-menu trigger.</summary>
    [Parameter]
    public string MoreLabel { get; set; }

    /// <summary>
    /// Whether the row's own more-menu is open — keeps the trigger visible and the row
    /// tinted for as long as the menu is up.
    /// </summary>
    [Parameter]
    public bool IsMenuOpen { get; set; }

    /// <summary>Where the row navigates on click when <see cref="OnPress"/> is unset.</summary>
    [Parameter]
    public string Href { get; set; } = "";

    /// <summary>
    /// Raised when the trailing information control is pressed — opens the row's own profile sheet.
    /// With no handler, no control renders at all, so a row without one keeps its plain end corner.
    /// </summary>
    [Parameter]
    public EventCallback OnInfo { get; set; }

    /// <summary>The accessible name of the trailing information control.</summary>
    [Parameter]
    public string InfoLabel { get; set; }

    /// <summary>The avatar rendered in the leading slot.</summary>
    [Parameter]
    public RenderFragment Avatar { get; set; }

    /// <summary>The title beside the trailing time on the first line.</summary>
    [Parameter]
    public string Title { get; set; }

    /// <summary>
    /// Whether the title is an address, set in the code face rather than the standard text.
    /// </summary>
    [Parameter]
    public bool IsAddress { get; set; }

    /// <summary>Small markers drawn after the title on its line, before the time.</summary>
    [Parameter]
    public RenderFragment Badges { get; set; }

    /// <summary>The second line — a glyph and the preview text.</summary>
    [Parameter]
    public string Preview { get; set; }

    /// <summary>
    /// A lead printed in the accent colour before the preview; <c>null</c> omits it.
    /// </summary>
    [Parameter]
    public string Lead { get; set; }

    /// <summary>The glyph beside the preview; <c>null</c> omits it.</summary>
    [Parameter]
    public string PreviewShape { get; set; }

    /// <summary>The colour treatment of the glyph and preview.</summary>
    [Parameter]
    public RowTone Tone { get; set; }

    /// <summary>Relative time on the first line, beside the title.</summary>
    [Parameter]
    public string Time { get; set; }

    /// <summary>
    /// Puts a leading dot for activity waiting to be seen.
    /// </summary>
    [Parameter]
    public bool IsUnseen { get; set; }

    /// <summary>The accessible name of the leading unseen marker.</summary>
    [Parameter]
    public string UnseenLabel { get; set; }

    /// <summary>
    /// Whether the row is the list's current row — marks it for assistive technology and
    /// tints it. When the row is a link it becomes one (<c>aria-current="page"</c>), but that
    /// reads "page" regardless of where the link points, so keep the destination true:
    /// point the link at the row's own page and select that row there.
    /// </summary>
    [Parameter]
    public bool IsSelected { get; set; }

    /// <summary>Whether the row is inert to press.</summary>
    [Parameter]
    public bool IsDisabled { get; set; }

    /// <summary>Additional attributes forwarded to the row's link or button.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object> Attributes { get; set; }

    private string PreviewColour => Tone switch
    {
        RowTone.Live => "text-accent",
        RowTone.Alarm => "text-danger",
        _ => "text-label-secondary"
    };

    private static int Find(string preview, string sought, int from, out int length)
    {
        // A culture-aware match can differ in length from the sought text, for instance with
        // combining marks. So the matched length comes back through length and is used for slicing
        // instead of sought.Length. The index is relative to the span, so from is added back, and
        // a negative result is passed through unchanged.
        int at = CultureInfo.CurrentCulture.CompareInfo.IndexOf(preview.AsSpan(from), sought, CompareOptions.IgnoreCase, out length);
        return at < 0 ? at : at + from;
    }

    /// <summary>
    /// The preview cut into its own wording and the fragments matched by
    /// <see cref="Sought"/>, case-insensitively in order, each tagged by
    /// <c>true</c> if it is a match.
    /// </summary>
    private IEnumerable<(string Text, bool IsMatch)> PreviewParts
    {
        get
        {
            string preview = Preview ?? string.Empty;
            string sought = Sought?.Trim() ?? string.Empty;
            int i = 0;

            // A null or whitespace-only Sought never enters the loop, so the whole preview comes
            // out as one unmatched part. An empty preview yields no parts at all.
            while (sought.Length > 0)
            {
                int at = Find(preview, sought, i, out int length);
                // A zero-length match would leave i where it was and loop forever, so it ends the
                // search.
                if (at < 0 || length == 0) break;

                // Example: preview "Hello hello" sought for "HEL" yields ("Hel", match), ("lo ",
                // plain), ("hel", match), ("lo", plain). Matches keep the preview's own casing.
                if (at > i) yield return (preview[i..at], false);
                yield return (preview.Substring(at, length), true);
                i = at + length;
            }

            if (i < preview.Length) yield return (preview[i..], false);
        }
    }

    /// <summary>
    /// The text a search looked for, drawn in bold wherever the preview holds it;
    /// <c>null</c> if the row was not found by a search.
    /// </summary>
    [Parameter]
    public string Sought { get; set; }

    /// <summary>
    /// Reserves space for the absolute info control. At its base size, right-2.5 plus size-8 is
    /// 10px + 32px = 42px, and 52px leaves a 10px margin.
    /// </summary>
    private const string Padded = "pr-[52px] beside:pr-11";
    private const string Unpadded = "pr-3 beside:pr-2.5";
    /// <summary>
    /// The aria-expanded selectors keep the hover tint on while the more-menu is open.
    /// </summary>
    private const string Idle = "hover:bg-tint/6 group-hover:bg-tint/6 group-has-[[aria-expanded=true]]:bg-tint/6 active:bg-tint/10";
    private const string Selected = "bg-tint/10 hover:bg-tint/13 group-has-[[aria-expanded=true]]:bg-tint/13";

    private string Classes => $"{Frame} {(IsSelected ? Selected : Idle)} {(OnInfo.HasDelegate ? Padded : Unpadded)}";

    // `event.detail === 0` only for a keyboard activation (Enter/Space on a focused control);
    // pointer clicks report `detail ≥ 1`. 

    private Task MoreAsync(MouseEventArgs click) => OnMore.InvokeAsync(new MenuOpening(_more, click.Detail == 0));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The more and info controls sit beside the link or button, not inside it, because HTML
        // does not allow interactive content inside a or button. This wrapper is their positioning
        // context and the group the hover styles key off.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "group relative");

        // The two forms use separate sequence ranges, so switching between them replaces the
        // element rather than patching one into the other.
        if (OnPress.HasDelegate)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", Classes + " cursor-pointer border-0 bg-transparent text-left font-sans text-label");
            builder.AddAttribute(5, "aria-label", PressLabel);
            builder.AddAttribute(6, "title", PressLabel);
            builder.AddAttribute(7, "disabled", IsDisabled);
            // Wraps the parameterless OnPress in a MouseEventArgs callback bound to this
            // component.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPress));
            // Caller attributes come after the fixed ones, so on a name clash the caller's value
            // wins.
            builder.AddMultipleAttributes(9, Attributes);
            builder.AddContent(10, Content);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(11, "a");
            builder.AddAttribute(12, "href", Href);
            builder.AddAttribute(13, "class", Classes);
            // A null value leaves the attribute out entirely.
            builder.AddAttribute(14, "aria-current", IsSelected ? "page" : null);
            // Anchors have no disabled attribute. The disabled state is announced with
            // aria-disabled, and tabindex -1 takes the link out of the tab order.
            builder.AddAttribute(15, "aria-disabled", IsDisabled ? "true" : null);
            builder.AddAttribute(16, "tabindex", IsDisabled ? "-1" : null);
            builder.AddMultipleAttributes(17, Attributes);
            builder.AddContent(18, Content);
            builder.CloseElement();
        }

        if (OnMore.HasDelegate)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "aria-label", MoreLabel);
            builder.AddAttribute(22, "title", MoreLabel);
            builder.AddAttribute(23, "aria-haspopup", "menu");
            builder.AddAttribute(24, "aria-expanded", IsMenuOpen ? "true" : "false");
            // The trigger renders only on fine-pointer devices and stays transparent until the row
            // is hovered, the trigger has keyboard focus, or its menu is open. With an info
            // control it moves left to clear it.
            builder.AddAttribute(25, "class", "focus-ring absolute top-2 hidden size-7 cursor-pointer place-items-center rounded-full border-0 bg-tint/12 p-0 text-label opacity-0 transition hover:bg-tint/18 focus-visible:opacity-100 aria-expanded:opacity-100 pointer-fine:grid group-hover:opacity-100 "
                                              + (OnInfo.HasDelegate ? "right-11 phone:right-12" : "right-2.5"));
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MoreAsync));
            builder.AddElementReferenceCapture(27, value => _more = value);
            builder.OpenComponent<Icon>(28);
            builder.AddComponentParameter(29, "Shape", "<circle cx=\"12\" cy=\"12\" r=\"1\" /> <circle cx=\"19\" cy=\"12\" r=\"1\" /> <circle cx=\"5\" cy=\"12\" r=\"1\" />");
            builder.AddComponentParameter(30, "Class", "size-4");
            builder.AddComponentParameter(31, "Stroke", 2.25);
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (OnInfo.HasDelegate)
        {
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "aria-label", InfoLabel);
            builder.AddAttribute(35, "title", InfoLabel);
            builder.AddAttribute(36, "class", "focus-ring absolute top-1/2 right-2.5 grid size-8 -translate-y-1/2 cursor-pointer place-items-center rounded-full border-0 bg-transparent p-0 text-accent transition hover:bg-tint/12 active:scale-95 phone:right-3 phone:size-9");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnInfo));
            builder.OpenComponent<Icon>(38);
            builder.AddComponentParameter(39, "Shape", "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M12 16v-4\" /> <path d=\"M12 8h.01\" />");
            builder.AddComponentParameter(40, "Class", "size-[18px] phone:size-[22px]");
            // AddComponentParameter takes object, so the literal's own type is what reaches the
            // component. The d suffix keeps it a double, like 2.25 above.
            builder.AddComponentParameter(41, "Stroke", 2d);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>The row's inside, shared by its link and button forms.</summary>
    private RenderFragment Content => content =>
    {
        if (IsUnseen)
        {
            content.OpenElement(42, "span");
            content.AddAttribute(43, "class", "absolute top-1/2 left-[5px] size-[11px] -translate-y-1/2 rounded-full bg-accent beside:top-7 beside:left-1 beside:size-[9px] beside:translate-y-0");
            content.AddAttribute(44, "role", "img");
            content.AddAttribute(45, "aria-label", UnseenLabel);
            content.CloseElement();
        }

        content.OpenElement(46, "span");
        content.AddAttribute(47, "class", "grid size-[50px] shrink-0 place-items-center beside:size-10");
        content.AddContent(48, Avatar);
        content.CloseElement();

        content.OpenElement(50, "span");
        content.AddAttribute(51, "class", "flex min-w-0 flex-1 flex-col gap-1 beside:gap-[3px]");

        content.OpenElement(52, "span");
        content.AddAttribute(53, "class", "flex items-baseline gap-1.5 beside:gap-2");
        content.OpenElement(54, "span");
        content.AddAttribute(55, "class", "flex min-w-0 flex-1 items-center gap-1");
        content.OpenElement(56, "span");
        content.AddAttribute(57, "class", "truncate " + (IsAddress ? "font-code text-callout" : "text-body font-semibold") + " text-label");
        content.AddContent(58, Title);
        content.CloseElement();
        content.AddContent(60, Badges);
        content.CloseElement();
        content.OpenElement(62, "span");
        content.AddAttribute(63, "class", "shrink-0 text-callout text-label-secondary/80 "
                                          + (OnMore.HasDelegate ? "group-hover:invisible group-has-[[aria-haspopup]:focus-visible]:invisible group-has-[[aria-expanded=true]]:invisible" : null));
        content.AddContent(64, Time);
        content.CloseElement();
        content.CloseElement();

        content.OpenElement(66, "span");
        content.AddAttribute(67, "class", "flex min-w-0 items-center gap-1 text-body " + PreviewColour);
        if (PreviewShape != null)
        {
            content.OpenComponent<Icon>(68);
            content.AddComponentParameter(69, "Shape", PreviewShape);
            content.AddComponentParameter(70, "Class", "size-3.5 shrink-0");
            content.AddComponentParameter(71, "Stroke", 2d);
            content.CloseComponent();
        }

        content.OpenElement(72, "span");
        content.AddAttribute(73, "class", "truncate");
        if (Lead != null)
        {
            content.OpenElement(74, "span");
            content.AddAttribute(75, "class", "text-accent");
            content.AddContent(76, Lead);
            content.CloseElement();
            // Separates the lead from the preview text.
            content.AddContent(77, " ");
        }

        // All parts go in as text content, so markup in the preview is shown literally; only the
        // match span adds emphasis.
        foreach (var (text, isMatch) in PreviewParts)
        {
            if (isMatch)
            {
                content.OpenElement(78, "span");
                content.AddAttribute(79, "class", "font-semibold text-label");
                content.AddContent(80, text);
                content.CloseElement();
            }
            else
            {
                content.AddContent(81, text);
            }
        }

        content.CloseElement();
        content.CloseElement();
        content.CloseElement();
    };
}
