/*
 * Shows a sheet of four lifetimes as a radio group inside a Dialog, marking the one equal to
 * Current with a tick. Picking a row raises OnChoose with that lifetime and then OnClose, so the
 * owning page stores the choice and shuts the sheet; closing the dialog any other way raises only
 * OnClose.
 */
using Pelratix.UI.Glass;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Chats;

/* A conversation's lifetime: how long a letter stays. A sheet of choices, one of
   them marked as the current one; the page that opens it does the rest with the
   choice. */
public class LifetimeSheet : ComponentBase
{
    /* The lifetimes offered, in order: off, an hour, a day, a week. */
    public static readonly IReadOnlyList<TimeSpan?> Lifetimes = [null, TimeSpan.FromHours(1), TimeSpan.FromHours(24), TimeSpan.FromDays(7)];

    private const string ListClass =
        "flex flex-col overflow-hidden rounded-[12px] border border-solid border-tint/8 bg-tint/6 phone:rounded-[26px]";

    private const string ChoiceClass =
        "focus-ring-inset flex h-11 shrink-0 cursor-pointer items-center justify-between gap-3 border-0 border-b border-solid border-tint/8 bg-transparent px-4 text-left font-sans text-[14px] text-label transition last:border-b-0 hover:bg-tint/4 active:bg-tint/8 phone:h-[52px] phone:text-body";

    /// <summary>
    /// The tick's outline, handed to Icon as markup for the current row.
    /// </summary>
    private const string CheckShape = "<path d=\"M20 6 9 17l-5-5\" />";

    [Parameter] public bool IsOpen { get; set; }

    [Parameter] public TimeSpan? Current { get; set; }

    [Parameter] public string? Title { get; set; }

    [Parameter] public string? Note { get; set; }

    [Parameter] public EventCallback<TimeSpan?> OnChoose { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Labels are paired with Lifetimes by index, so both lists must keep the same order and count;
    /// being a property, it rebuilds the tuples, and rereads the messages, on every read.
    /// </summary>
    private static IReadOnlyList<(string Label, TimeSpan? Lifetime)> Choices =>
    [
        (Messages.Contact.LifetimeOff,  Lifetimes[0]),
        (Messages.Contact.LifetimeHour, Lifetimes[1]),
        (Messages.Contact.LifetimeDay,  Lifetimes[2]),
        (Messages.Contact.LifetimeWeek, Lifetimes[3])
    ];

    /// <summary>
    /// Choice first, close second, so the owner has the new value before the sheet goes; if
    /// OnChoose throws, OnClose is not reached.
    /// </summary>
    private async Task ChooseAsync(TimeSpan? lifetime)
    {
        await OnChoose.InvokeAsync(lifetime);
        await OnClose.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no Title, the contact lifetime wording is used, and the same text names the radio
        // group for a screen reader.
        var title = Title ?? Messages.Contact.Lifetime;

        builder.OpenComponent<Dialog>(0);
        builder.AddComponentParameter(1, nameof(Dialog.IsOpen), IsOpen);
        builder.AddComponentParameter(2, nameof(Dialog.IsWide), true);
        builder.AddComponentParameter(3, nameof(Dialog.IsSheet), true);
        builder.AddComponentParameter(4, nameof(Dialog.Title), title);
        builder.AddComponentParameter(5, nameof(Dialog.CloseLabel), Messages.Common.Close);
        builder.AddComponentParameter(6, nameof(Dialog.Message), Note);
        builder.AddComponentParameter(7, nameof(Dialog.OnClose), EventCallback.Factory.Create(this, OnClose));
        builder.AddComponentParameter(8, nameof(Dialog.ChildContent), (RenderFragment)(content =>
        {
            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", ListClass);
            content.AddAttribute(11, "role", "radiogroup");
            content.AddAttribute(12, "aria-label", title);

            foreach (var (label, lifetime) in Choices)
            {
                // Nullable comparison: a null Current marks "off", since null equals null, and a
                // Current outside the four, say two hours, marks no row at all.
                var isCurrent = lifetime == Current;

                content.OpenElement(13, "button");
                content.AddAttribute(14, "type", "button");
                content.AddAttribute(15, "role", "radio");
                content.AddAttribute(16, "aria-checked", isCurrent ? "true" : "false");
                content.AddAttribute(17, "class", ChoiceClass);
                // Each foreach pass declares its own lifetime, so every button's lambda reports
                // its own row, not the last one.
                content.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseAsync(lifetime)));

                content.OpenElement(19, "span");
                content.AddAttribute(20, "class", "truncate");
                content.AddContent(21, label);
                content.CloseElement();

                // Only the current row gets the tick; the others show just their label.
                if (isCurrent)
                {
                    content.OpenComponent<Icon>(22);
                    content.AddComponentParameter(23, nameof(Icon.Shape), CheckShape);
                    content.AddComponentParameter(24, nameof(Icon.Class), "size-4 shrink-0 text-accent");
                    content.AddComponentParameter(25, nameof(Icon.Stroke), 2.5);
                    content.CloseComponent();
                }

                content.CloseElement();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
