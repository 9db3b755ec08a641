using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.SignIn;

/// <summary>An onboarding screen laid out as the mockup lays it out: the back arrow and the step dots in the header, the title block where the screen body is, and the actions pinned to the bottom.</summary>
public class OnboardingStep : ComponentBase
{
    /// <summary>Where the back arrow goes.</summary>
    [Parameter, EditorRequired] public required string BackTo { get; set; }

    [Parameter] public int Current { get; set; }

    [Parameter] public int Total { get; set; }

    /// <summary>The icon above the title, as SVG elements on a <c>24 by 24</c> viewBox.</summary>
    [Parameter] public string? Shape { get; set; }

    /// <summary>Drawn below where the icon is, for the screens whose centerpiece is a piece of the UI rather than an icon.</summary>
    [Parameter] public RenderFragment? Top { get; set; }

    [Parameter, EditorRequired] public required string Title { get; set; }

    [Parameter] public string? Lead { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The buttons of the step, laid out at the bottom like the mockup's footer.</summary>
    [Parameter] public RenderFragment? Footer { get; set; }

    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private void Back() => Navigation.NavigateTo(BackTo);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex h-full min-h-0 w-full flex-col overflow-auto bg-linear-135 from-chat-bg-1 via-chat-bg-3 to-chat-bg-2 font-sans text-label");
        __builder.OpenElement(2, "header");
        __builder.AddAttribute(3, "class", "relative mx-auto flex w-full max-w-[500px] shrink-0 items-center px-4 pt-[max(10px,var(--safe-top))] phone:px-3");
        __builder.OpenComponent<BackButton>(4);
        __builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        __builder.CloseComponent();
        if (Total > 0)
        {
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "pointer-events-none absolute inset-x-0 flex justify-center gap-1.5");
            __builder.AddAttribute(8, "role", "img");
            __builder.AddAttribute(9, "aria-label", Messages.Format(Messages.Onboarding.Step, Current, Total));
            for (var step = 1; step <= Total; step++)
            {
                __builder.OpenElement(10, "span");
                __builder.AddAttribute(11, "class", "size-[7px] rounded-full " + (step == Current ? "bg-accent" : "bg-label/25"));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n    ");
        __builder.OpenElement(13, "main");
        __builder.AddAttribute(14, "class", "mx-auto flex w-full max-w-[500px] flex-1 flex-col px-6 pt-[18px]");
        if (Shape is not null)
        {
            __builder.OpenComponent<Icon>(15);
            __builder.AddComponentParameter(16, "Shape", Shape);
            __builder.AddComponentParameter(17, "Class", "size-11 shrink-0 self-center text-accent");
            __builder.AddComponentParameter(18, "Stroke", 1.5);
            __builder.CloseComponent();
        }
        __builder.AddContent(19, Top);
        __builder.AddMarkupContent(20, "\r\n        ");
        __builder.OpenElement(21, "h1");
        __builder.AddAttribute(22, "class", "m-0 mt-3 text-center text-title1");
        __builder.AddContent(23, Title);
        __builder.CloseElement();
        if (Lead is not null)
        {
            __builder.OpenElement(24, "p");
            __builder.AddAttribute(25, "class", "m-0 mt-3 text-center text-body text-label-secondary");
            __builder.AddContent(26, Lead);
            __builder.CloseElement();
        }
        __builder.AddContent(27, ChildContent);
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\r\n    ");
        __builder.OpenElement(29, "footer");
        __builder.AddAttribute(30, "class", "mx-auto flex w-full max-w-[500px] shrink-0 flex-col gap-3 px-6 pt-6 pb-[max(34px,var(--safe-bottom))]");
        __builder.AddContent(31, Footer);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
