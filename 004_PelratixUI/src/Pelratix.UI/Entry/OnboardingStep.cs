using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Entry;

/// <summary>Onboarding screen: a back arrow with the step dots, a title and optional lead, content,
/// and a sticky footer — the frame registration and set-up screens share.</summary>
public class OnboardingStep : ComponentBase
{
    /// <summary>The page reached by the back arrow.</summary>
    [Parameter, EditorRequired] public required string BackTo { get; set; }

    /// <summary>The 1-based step highlighted among the dots.</summary>
    [Parameter] public int Current { get; set; }

    /// <summary>How many dots to show; zero hides them.</summary>
    [Parameter] public int Total { get; set; }

    /// <summary>The line glyphs of a picture shown above the title; absent hides it.</summary>
    [Parameter] public string? Shape { get; set; }

    /// <summary>Anything shown between the title block and the content.</summary>
    [Parameter] public RenderFragment? Top { get; set; }

    /// <summary>The screen's heading.</summary>
    [Parameter, EditorRequired] public required string Title { get; set; }

    /// <summary>A short explanation under the title; absent hides it.</summary>
    [Parameter] public string? Lead { get; set; }

    /// <summary>The screen's content between the title block and the footer.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The actions shown at the bottom.</summary>
    [Parameter] public RenderFragment? Footer { get; set; }

    [Inject] NavigationManager Navigation { get; set; } = null!;

    private void Back() => Navigation.NavigateTo(BackTo);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex h-full min-h-0 w-full flex-col overflow-auto bg-linear-135 from-chat-bg-1 via-chat-bg-3 to-chat-bg-2 font-sans text-label");
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "relative mx-auto flex w-full max-w-[500px] shrink-0 items-center px-4 pt-[max(10px,var(--safe-top))] phone:px-3");
        builder.OpenComponent<BackButton>(4);
        builder.AddComponentParameter(5, nameof(BackButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        builder.CloseComponent();

        if (Total > 0)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "pointer-events-none absolute inset-x-0 flex justify-center gap-1.5");
            builder.AddAttribute(8, "role", "img");
            builder.AddAttribute(9, "aria-label", Messages.Format(Messages.Onboarding.Step, Current, Total));
            for (var step = 1; step <= Total; step++)
            {
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "size-[7px] rounded-full " + (step == Current ? "bg-accent" : "bg-label/25"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement(); // header

        builder.AddMarkupContent(12, "\r\n    ");
        builder.OpenElement(13, "main");
        builder.AddAttribute(14, "class", "mx-auto flex w-full max-w-[500px] flex-1 flex-col px-6 pt-[18px]");
        if (Shape is not null)
        {
            builder.OpenComponent<Icon>(15);
            builder.AddComponentParameter(16, nameof(Icon.Shape), Shape);
            builder.AddComponentParameter(17, nameof(Icon.Class), "size-11 shrink-0 self-center text-accent");
            builder.AddComponentParameter(18, nameof(Icon.Stroke), 1.5);
            builder.CloseComponent();
        }
        builder.AddContent(19, Top);

        builder.AddMarkupContent(20, "\r\n        ");
        builder.OpenElement(21, "h1");
        builder.AddAttribute(22, "class", "m-0 mt-3 text-center text-title1");
        builder.AddContent(23, Title);
        builder.CloseElement();
        if (Lead is not null)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "m-0 mt-3 text-center text-body text-label-secondary");
            builder.AddContent(26, Lead);
            builder.CloseElement();
        }
        builder.AddContent(27, ChildContent);
        builder.CloseElement(); // main

        builder.AddMarkupContent(28, "\r\n    ");
        builder.OpenElement(29, "footer");
        builder.AddAttribute(30, "class", "mx-auto flex w-full max-w-[500px] shrink-0 flex-col gap-3 px-6 pt-6 pb-[max(34px,var(--safe-bottom))]");
        builder.AddContent(31, Footer);
        builder.CloseElement();
        builder.CloseElement(); // root
    }
}
