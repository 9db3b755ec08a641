/*
 * Asks, as the final onboarding step, whether the relay may wake this device. It stores the answer
 * through Session.AllowWakeAsync and then replaces the route with the chats. Reaching the page
 * while the session is not open sends the user to the root instead.
 */
using Pelratix.Client.Sessions;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Entry;

/// <summary>The last onboarding step: whether the relay may wake this device when something arrives.</summary>
[Route("/wake")]
public class Wake : ComponentBase
{
    /// <summary>
    /// SVG markup handed to the step as its picture.
    /// </summary>
    private const string BellShape = "<path d=\"M6 8a6 6 0 0 1 12 0c0 7 3 9 3 9H3s3-2 3-9\" /> <path d=\"M10.3 21a1.94 1.94 0 0 0 3.4 0\" />";

    [Inject] Session Session { get; set; } = null!;
    [Inject] NavigationManager Navigation { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Replace keeps this page out of history, so going back does not return to it.
        if (Session.Stage is not Stage.Open)
            Navigation.NavigateTo("/", replace: true);
    }

    private async Task AnswerAsync(bool isAllowed)
    {
        // Awaited before leaving, so the chats open only once the choice is stored; both answers
        // end on /chats.
        await Session.AllowWakeAsync(isAllowed, CancellationToken.None);
        Navigation.NavigateTo("/chats", replace: true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<OnboardingStep>(0);
        builder.AddComponentParameter(1, nameof(OnboardingStep.BackTo), "/chats");
        builder.AddComponentParameter(2, nameof(OnboardingStep.Current), 4);
        // The step is always passed as number 4; a linked device passes 0 as the total instead of
        // 4.
        builder.AddComponentParameter(3, nameof(OnboardingStep.Total), Session.IsLinkedDevice ? 0 : 4);
        builder.AddComponentParameter(4, nameof(OnboardingStep.Shape), BellShape);
        builder.AddComponentParameter(5, nameof(OnboardingStep.Title), Messages.Settings.WakeQuestion);
        builder.AddComponentParameter(6, nameof(OnboardingStep.Lead), Messages.Settings.WakeLead);
        builder.AddAttribute(7, nameof(OnboardingStep.Footer), (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    /// <summary>Allowing, or not now; either way the chats come next.</summary>
    private void BuildFooter(RenderTreeBuilder builder)
    {
        // The primary button allows waking; the second, in the default tone, declines.
        builder.OpenComponent<Button>(8);
        builder.AddComponentParameter(9, nameof(Button.Tone), ButtonTone.Primary);
        builder.AddComponentParameter(10, nameof(Button.IsWide), true);
        builder.AddComponentParameter(11, nameof(Button.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => AnswerAsync(true)));
        builder.AddAttribute(12, nameof(Button.ChildContent), (RenderFragment)(content => content.AddContent(13, Messages.Common.Continue)));
        builder.CloseComponent();

        builder.OpenComponent<Button>(14);
        builder.AddComponentParameter(15, nameof(Button.IsWide), true);
        builder.AddComponentParameter(16, nameof(Button.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => AnswerAsync(false)));
        builder.AddAttribute(17, nameof(Button.ChildContent), (RenderFragment)(content => content.AddContent(18, Messages.Common.NotNow)));
        builder.CloseComponent();
    }
}
