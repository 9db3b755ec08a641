/*
 * Registers a scoped VoiceCheck service and defines two hand-built render-tree components for
 * contacts. NameSheet edits a nickname inside a sheet Dialog. It copies the saved Name into a
 * private draft only when the sheet goes from closed to open, focuses the text field after the
 * render that opened it, and sends the trimmed draft to OnSave from either the field's submit or
 * the Save button. VerifyCard lists a safety number's groups in a three-column grid and forwards
 * its match and mismatch buttons to parent callbacks, keeping no state besides a per-instance
 * heading id.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Pelratix.Core.Identities;
using Pelratix.UI.Glass;

namespace Pelratix.UI.Contacts;

/// <summary>Registers contact UI services.</summary>
public static class ContactsRegistration
{
    /// <summary>Adds contact UI services to the service collection.</summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The same service collection for chaining.</returns>
    public static IServiceCollection AddContacts(this IServiceCollection services)
    {
        // Scoped lifetime gives one VoiceCheck instance per dependency injection scope, shared by
        // everything resolved within that scope.
        services.AddScoped<VoiceCheck>();
        return services;
    }
}

/// <summary>Sheet for picking a local nickname for a contact, empty to clear it.</summary>
public class NameSheet : ComponentBase
{
    /// <summary>Longest nickname stored.</summary>
    public const int MaxLength = 64;

    /// <summary>Focusable field, to focus the text when the sheet opens.</summary>
    private TextField? _field;

    /// <summary>Last render state, to catch the open moment and focus once.</summary>
    private bool _wasOpen;

    /// <summary>Sheet open state.</summary>
    [Parameter]
    public bool IsOpen { get; set; }

    /// <summary>Sheet title.</summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>Nickname field label.</summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>Footer note under the field.</summary>
    [Parameter]
    public string? Note { get; set; }

    /// <summary>Nickname already saved, empty for none.</summary>
    [Parameter]
    public string? Name { get; set; }

    /// <summary>Field placeholder, unset for none.</summary>
    [Parameter]
    public string? Placeholder { get; set; }

    /// <summary>Save handler, the trimmed nickname, empty to clear it.</summary>
    [Parameter]
    public EventCallback<string> OnSave { get; set; }

    /// <summary>Close handler.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>Nickname being edited.</summary>
    private string _name = string.Empty;

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        // The draft is refreshed only on the closed-to-open transition, so parent re-renders while
        // the sheet stays open do not wipe what the user is typing. _wasOpen is updated in
        // OnAfterRenderAsync, after this runs and the sheet renders.
        if (IsOpen && !_wasOpen)
        {
            // A null Name becomes empty, so the later Trim in SaveAsync always has a string.
            _name = Name ?? string.Empty;
        }
    }

    /// <inheritdoc/>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This is computed before _wasOpen is overwritten. For renders with IsOpen false, true,
        // true, opened is false, true, false, so focus happens once per opening.
        bool opened = IsOpen && !_wasOpen;
        _wasOpen = IsOpen;

        // _field is set only by the reference capture, so it stays null until a TextField has
        // rendered; in that case no focus call is made.
        if (opened && _field is not null)
        {
            await _field.FocusAsync();
        }
    }

    /// <summary>Trims and hands the nickname to the handler.</summary>
    private Task SaveAsync() => OnSave.InvokeAsync(_name.Trim());

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match frames between renders;
        // they must stay constant and increasing within each builder.
        builder.OpenComponent<Dialog>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "IsSheet", true);
        builder.AddComponentParameter(3, "Title", Title ?? Messages.Contact.NameForYou);
        builder.AddComponentParameter(4, "Message", Note ?? Messages.Contact.NameNote);
        // The parent's close callback is passed straight through, so dismissing the dialog and the
        // Cancel button both reach the same handler.
        builder.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenComponent<TextField>(7);
            body.AddComponentParameter(8, "Label", Label ?? Messages.Contact.NameLabel);
            // Value and ValueChanged form a two-way binding with the draft. Each edit writes
            // _name, and because the callback's receiver is this component, it also re-renders.
            body.AddComponentParameter(9, "Value", _name);
            body.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _name = value; }));
            body.AddComponentParameter(11, "Placeholder", Placeholder);
            body.AddComponentParameter(12, "MaxLength", MaxLength);
            // Submitting the field and pressing Save share SaveAsync, so both trim alike. For
            // example, "  Ann " is saved as "Ann", and all spaces is saved as empty, which clears
            // the nickname.
            body.AddComponentParameter(13, "OnSubmit", EventCallback.Factory.Create(this, SaveAsync));
            // Stores the rendered TextField instance so OnAfterRenderAsync can focus it.
            body.AddComponentReferenceCapture(14, field => _field = (TextField)field);
            body.CloseComponent();
        }));
        builder.AddAttribute(15, "Buttons", (RenderFragment)(buttons =>
        {
            buttons.OpenComponent<Button>(16);
            // The typed factory wraps the untyped OnClose so the button's MouseEventArgs click can
            // invoke it, and the event arguments are dropped.
            buttons.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            buttons.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, Messages.Common.Cancel)));
            buttons.CloseComponent();
            // Literal whitespace between the buttons reproduces the spacing of the markup layout.
            buttons.AddMarkupContent(20, "\r\n        ");
            buttons.OpenComponent<Button>(21);
            buttons.AddComponentParameter(22, "Tone", ButtonTone.Primary);
            // Saving only invokes OnSave; the sheet stays open until the parent changes IsOpen or
            // calls OnClose.
            buttons.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            buttons.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, Messages.Common.Save)));
            buttons.CloseComponent();
        }));
        builder.CloseComponent();
    }
}

/// <summary>Two person safety verification card.</summary>
public class VerifyCard : ComponentBase
{
    /// <summary>Pairwise safety number grid for this pair.</summary>
    [Parameter, EditorRequired]
    public required SafetyNumber Number { get; set; }

    /// <summary>Handler for the numbers match answer.</summary>
    [Parameter]
    public EventCallback OnMatch { get; set; }

    /// <summary>Handler for the mismatch answer.</summary>
    [Parameter]
    public EventCallback OnMismatch { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The section is labelled by its heading through _titleId. That id is a readonly field
        // built from a new GUID per instance, so it stays stable across renders and differs
        // between cards on the same page.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "flex flex-col gap-3 rounded-[18px] border border-solid border-white/12 bg-(--a-water-bg-elevated) p-4 text-white");
        builder.AddAttribute(2, "aria-labelledby", _titleId);

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "class", "m-0 text-center text-body font-semibold");
        builder.AddAttribute(5, "id", _titleId);
        builder.AddContent(6, Messages.Contact.ReadAloud);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");

        builder.OpenElement(8, "span");
        // The three-column grid wraps groups into rows of three. For example, six groups give two
        // rows.
        builder.AddAttribute(9, "class", "grid grid-cols-3 justify-items-center font-code text-[17px]/6 font-medium tabular-nums phone:gap-y-1.5 phone:rounded-[14px] phone:bg-white/6 phone:py-3 phone:text-[22px]/7");
        builder.AddAttribute(10, "role", "list");
        builder.AddAttribute(11, "aria-label", Messages.Contact.SafetyNumber);
        // Every group reuses sequence numbers 12 to 14 inside the loop, which Blazor's diff
        // accepts for repeated content; each group becomes one listitem under the list role.
        foreach (string group in Number.Groups)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "role", "listitem");
            builder.AddContent(14, group);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n    ");

        builder.OpenComponent<Button>(16);
        builder.AddComponentParameter(17, "Tone", ButtonTone.Primary);
        builder.AddComponentParameter(18, "IsMedium", true);
        builder.AddComponentParameter(19, "IsWide", true);
        // The card keeps no answer of its own. The match and mismatch clicks go straight to the
        // parent, which decides what marking a contact means.
        builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnMatch));
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(text => text.AddContent(22, Messages.Contact.Matches)));
        builder.CloseComponent();
        builder.AddMarkupContent(23, "\r\n    ");

        builder.OpenComponent<Button>(24);
        builder.AddComponentParameter(25, "IsMedium", true);
        builder.AddComponentParameter(26, "IsWide", true);
        builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnMismatch));
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, Messages.Contact.Mismatch)));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\r\n    ");

        builder.OpenElement(31, "p");
        builder.AddAttribute(32, "class", "m-0 text-center text-footnote text-label-secondary");
        builder.AddContent(33, Messages.Contact.MarkNote);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Heading id for the group.</summary>
    private readonly string _titleId = $"verify-{Guid.NewGuid():N}";
}
