/*
 * Renders a sheet that asks whether a temporary session lasts once or for a chosen span, then
 * readies that session and moves to the temporary page. The choice lives in two fields:
 * _isForAWhile, set by either radio's change handler, and _lifetime, set by the segmented control
 * that shows only under the "for a while" option. ContinueAsync hands the session a lifetime only
 * when "for a while" is chosen. The _isReadying flag both blocks a second press and drives the
 * button's loading state.
 */
using Pelratix.Client.Sessions;
using Pelratix.UI.Entry;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Settings;

/// <summary>
/// Asks whether a temporary session lasts once or for a while before it starts.
/// </summary>
public class TemporarySheet : ComponentBase
{
    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Inject]
    private Session Session { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// A fresh name for each instance groups the two radios together without joining them to the
    /// radios of any other sheet on the page.
    /// </summary>
    private readonly string _name = $"temporary-way-{Guid.NewGuid():N}";

    private bool _isForAWhile;
    /// <summary>
    /// Default span for the "for a while" choice; OnParametersSet puts the same value back each
    /// time the sheet opens.
    /// </summary>
    private TimeSpan _lifetime = TimeSpan.FromHours(8);

    private bool _isReadying;

    // Resets the choice each time the sheet opens, so an earlier one does not carry over.
    private bool _wasOpen;

    /// <summary>
    /// Only the closed-to-open edge resets the choice. IsOpen going from false to true resets it,
    /// while true then true leaves what the user picked, so a re-render while open keeps the
    /// selection.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (IsOpen && !_wasOpen)
        {
            _isForAWhile = false;
            _lifetime = TimeSpan.FromHours(8);
        }

        _wasOpen = IsOpen;
    }

    private async Task ContinueAsync()
    {
        // A second press while the first is still waiting returns at once, so each wait readies
        // the session only once.
        if (_isReadying)
            return;

        _isReadying = true;

        bool isAllowed;

        try
        {
            // Null stands for "once" and the span for "for a while"; with "for a while" picked and
            // the default kept, eight hours are passed.
            isAllowed = await Session.ReadyTemporaryAsync(
                _isForAWhile ? _lifetime : null);
        }
        finally
        {
            // Cleared in finally so a failed call still frees the button; the exception then
            // carries on to the caller and no navigation happens.
            _isReadying = false;
        }

        // When the session refuses, the sheet stays where it is.
        if (isAllowed)
            Navigation.NavigateTo("/temporary", false, false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Dialog>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "IsWide", true);
        builder.AddComponentParameter(3, "IsSheet", true);
        builder.AddComponentParameter(4, "Title", Messages.Temporary.Title);
        builder.AddComponentParameter(5, "CloseLabel", Messages.Common.Close);
        builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(8, "p");
            content.AddAttribute(9, "class", "m-0 text-message text-label");
            content.AddContent(10, Messages.Temporary.Lead);
            content.CloseElement();

            content.OpenElement(12, "div");
            content.AddAttribute(13, "role", "radiogroup");
            content.AddAttribute(14, "aria-label", Messages.Temporary.Title);
            content.AddAttribute(15, "class", "flex flex-col gap-2");
            content.AddContent(16, Way(false, Messages.Temporary.Once, Messages.Temporary.OnceNote));
            content.AddContent(18, Way(true, Messages.Temporary.ForAWhile, Messages.Temporary.ForAWhileNote));
            content.CloseElement();

            content.OpenElement(20, "p");
            content.AddAttribute(21, "class", "m-0 text-callout text-label-secondary");
            content.AddContent(22, Messages.Temporary.Waits);
            content.CloseElement();

            content.OpenElement(24, "div");
            content.AddAttribute(25, "class", "mt-1");
            content.OpenComponent<Button>(26);
            content.AddComponentParameter(27, "Tone", ButtonTone.Primary);
            content.AddComponentParameter(28, "IsMedium", true);
            content.AddComponentParameter(29, "IsWide", true);
            // Shows loading while ReadyTemporaryAsync runs, since _isReadying is set before the
            // await and cleared after it.
            content.AddComponentParameter(30, "IsLoading", _isReadying);
            content.AddComponentParameter(31, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, ContinueAsync));
            content.AddAttribute(32, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(33, Messages.Common.Continue);
            }));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one choice. isForAWhile says which of the two rows this is, and comparing it with
    /// _isForAWhile decides the border, the checked state, the dot and the span picker. It renders
    /// into its own fragment, so its sequence numbers only need to stay distinct within it.
    /// </summary>
    private RenderFragment Way(bool isForAWhile, string title, string note) => builder =>
    {
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "data-way", isForAWhile ? "while" : "once");
        builder.AddAttribute(36, "class",
            "rounded-[12px] border-[1.5px] border-solid bg-tint/6 transition " +
            (isForAWhile == _isForAWhile ? "border-accent" : "border-transparent"));

        builder.OpenElement(37, "label");
        builder.AddAttribute(38, "class", "relative flex cursor-pointer items-center gap-3 px-3 py-2.5");

        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "type", "radio");
        builder.AddAttribute(41, "name", _name);
        builder.AddAttribute(42, "class",
            "absolute inset-0 m-0 cursor-pointer appearance-none rounded-[12px] outline-none focus-visible:outline-2 focus-visible:outline-offset-2 focus-visible:outline-accent");
        // Checked follows _isForAWhile, so a reset in OnParametersSet shows on the next render.
        builder.AddAttribute(43, "checked", isForAWhile == _isForAWhile);
        // Stores which option this row stands for; the callback is bound to this component, so it
        // re-renders afterwards, moving the highlight and showing or hiding the span picker.
        builder.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
        {
            _isForAWhile = isForAWhile;
        }));
        builder.CloseElement();

        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "pointer-events-none relative flex min-w-0 flex-1 flex-col gap-0.5");
        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "text-body font-semibold text-label");
        builder.AddContent(50, title);
        builder.CloseElement();
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "text-callout text-label-secondary");
        builder.AddContent(54, note);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(56, "span");
        builder.AddAttribute(57, "class",
            "pointer-events-none relative grid size-[18px] shrink-0 place-items-center rounded-full border-2 border-solid " +
            (isForAWhile == _isForAWhile ? "border-accent" : "border-label-tertiary"));
        if (isForAWhile == _isForAWhile)
            builder.AddMarkupContent(58, "<span class=\"size-2 rounded-full bg-accent\"></span>");
        builder.CloseElement();

        builder.CloseElement();

        // The span picker appears only under the "for a while" row, and only while that row is
        // chosen.
        if (isForAWhile && _isForAWhile)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "flex px-3 pb-3 *:flex-1");
            builder.OpenComponent<Segmented<TimeSpan>>(61);
            // Value is _lifetime, which keeps its value while the user switches between the rows
            // and resets only when the sheet reopens.
            builder.AddComponentParameter(62, "Options", Session.TemporaryLifetimes);
            builder.AddComponentParameter(63, "Value", _lifetime);
            builder.AddComponentParameter(64, "ValueChanged",
                EventCallback.Factory.Create<TimeSpan>(this, (TimeSpan lifetime) =>
                {
                    _lifetime = lifetime;
                }));
            // BurnerTime.Span turns each span into its label.
            builder.AddComponentParameter(65, "Text", (Func<TimeSpan, string>)BurnerTime.Span);
            builder.AddComponentParameter(66, "Label", Messages.Temporary.ForAWhile);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    };
}
