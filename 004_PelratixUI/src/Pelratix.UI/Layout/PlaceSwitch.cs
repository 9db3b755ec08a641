/*
 * Shows a segmented control over the two routes "/chats" and "/calls", labelling each with its
 * title. The selected segment is derived from the IsCalls parameter, and choosing a segment only
 * navigates to its route. The component keeps no selection of its own, so the highlight moves only
 * when the parent passes a new IsCalls.
 */
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Layout;

/// <summary>
/// The switch between the two list places, Chats and Calls.
/// </summary>
public class PlaceSwitch : ComponentBase
{
    private const string Chats = "/chats";
    private const string Calls = "/calls";

    private static readonly string[] Places = [Chats, Calls];

    /// <summary>Whether the current place is Calls.</summary>
    [Parameter]
    public bool IsCalls { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// When IsCalls is false, which is its default, the selected route is "/chats".
    /// </summary>
    private string Here => IsCalls ? Calls : Chats;

    /// <summary>
    /// Any value other than "/calls" is given the Chats title.
    /// </summary>
    private static string Name(string place) => place == Calls ? Messages.Calls.Title : Messages.Chats.Title;

    /// <summary>
    /// NavigateTo is called without forceLoad, so it defaults to false and the router handles the
    /// change in-app instead of reloading the page.
    /// </summary>
    private void Go(string place) => Navigation.NavigateTo(place);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "shrink-0 px-4 pb-2 *:flex *:w-full beside:px-2.5");
        __builder.OpenComponent<global::Pelratix.UI.Glass.Segmented<string>>(2);
        __builder.AddComponentParameter(3, "Options", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<string>>(Places));
        __builder.AddComponentParameter(4, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Here));
        __builder.AddComponentParameter(5, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Go)));
        __builder.AddComponentParameter(6, "Text", (object?)(global::System.Func<string, string>?)Name);
        // The control's label stays the Chats title whichever place is current.
        __builder.AddComponentParameter(7, "Label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Messages.Chats.Title));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
