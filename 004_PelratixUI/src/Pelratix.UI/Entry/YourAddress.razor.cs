/*
 * Shows a newly made address during onboarding, and sends every other session stage, or one
 * without a relay, back to the root. For a burner, a one-minute timer re-renders the page so the
 * expiry text, which is worked out again from the clock on each render, stays current; Dispose
 * stops that timer. The step shows a moon drawn from the address symbols, the address split into
 * lines, and a footer note. Its one button either finishes a burner session with no passcode and
 * opens the chats, or moves on to choosing a passcode.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Pelratix.Client.Sessions;
using Pelratix.Core.Identities;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;

namespace Pelratix.UI.Entry;

/// <summary>The address just made, shown before the user goes on to a passcode or starts a burner.</summary>
[Route("/address")]
public class YourAddress : ComponentBase, IDisposable
{
    private const string HourglassShape =
        "<line x1=\"10\" x2=\"14\" y1=\"2\" y2=\"2\" /> <line x1=\"12\" x2=\"15\" y1=\"14\" y2=\"11\" /> <circle cx=\"12\" cy=\"14\" r=\"8\" />";

    private const string WarningShape =
        "<path d=\"m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3\" /> <path d=\"M12 9v4\" /> <path d=\"M12 17h.01\" />";

    [Inject] private Session Session { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// The text is the current clock time plus the burner lifetime, formatted by Times.Clock. It is
    /// read again on every render, so each timer tick recomputes it.
    /// </summary>
    private string BurnerLead => Messages.Format(
        Messages.Burner.Lead,
        Times.Clock(Session.Clock.GetUtcNow() + Session.BurnerLifetime));

    /// <summary>The timer that redraws the burner's countdown once a minute.</summary>
    private System.Threading.ITimer? _minute;

    /// <summary>
    /// Only a burner session gets a timer. The null-conditional call also covers pages that were
    /// redirected before one was made.
    /// </summary>
    public void Dispose() => _minute?.Dispose();

    protected override void OnInitialized()
    {
        // The page needs both an onboarding stage and a relay. The redirect replaces the history
        // entry, so going back does not land here again.
        if (Session.Stage != Stage.Onboarding || Session.Relay is null)
        {
            Navigation.NavigateTo("/", forceLoad: false, replace: true);
            // Returning here means a redirected page never starts the timer.
            return;
        }

        if (Session.IsBurner)
        {
            // A minute is precision enough for a countdown the user reads in hours.
            _minute = Session.Clock.CreateTimer(
                _ =>
                {
                    // The timer callback runs outside the renderer's context, so the re-render is
                    // marshalled through InvokeAsync.
                    _ = InvokeAsync(StateHasChanged);
                },
                null,
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(1));
        }
    }

    /// <summary>The address in its canonical display form, one group per line.</summary>
    private static string Lines(Address address) => AddressLines.Of(address);

    /// <summary>
    /// This navigation pushes a history entry, so going back from the passcode screen returns to
    /// this address.
    /// </summary>
    private void Continue() => Navigation.NavigateTo("/passcode", forceLoad: false, replace: false);

    /// <summary>Finish the session without a passcode and go to the chats.</summary>
    private async Task StartBurnerAsync()
    {
        // No passcode — a burner keeps nothing worth guarding.
        await Session.FinishAsync(passcode: null, CancellationToken.None);
        // Replacing the entry keeps the back button from reaching the onboarding step after the
        // session is finished.
        Navigation.NavigateTo("/chats", forceLoad: false, replace: true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Until the session has an address there is nothing to show, so the render tree stays
        // empty.
        if (Session.Address is not { } address)
        {
            return;
        }

        builder.OpenComponent<OnboardingStep>(0);
        builder.AddComponentParameter(1, "BackTo", "/server");
        builder.AddComponentParameter(2, "Current", 2);
        // On the passcode path this is step 2 of 4. A burner passes a total of zero.
        builder.AddComponentParameter(3, "Total", Session.IsBurner ? 0 : 4);
        builder.AddComponentParameter(4, "Title", Session.IsBurner ? Messages.Burner.Title : Messages.YourAddress.Title);
        builder.AddAttribute(5, "Top", (RenderFragment)(top =>
        {
            top.OpenElement(6, "span");
            top.AddAttribute(7, "class", "mt-[17px] mb-[43px] flex phone:mt-[30px] justify-center");
            top.OpenComponent<Moon>(8);
            top.AddComponentParameter(9, "Seed", address.Symbols);
            top.AddComponentParameter(10, "Size", 144);
            top.AddComponentParameter(11, "IsBare", true);
            top.AddComponentParameter(12, "IsGlowing", true);
            top.CloseComponent();
            top.CloseElement();
        }));
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(14, "p");
            // whitespace-pre-line turns the line breaks from Lines into visible breaks. The ltr
            // direction and bidi isolation keep the address in order inside right-to-left text.
            content.AddAttribute(15, "class", "m-0 mt-3 text-center font-code text-mono-title font-medium whitespace-pre-line [direction:ltr] [unicode-bidi:isolate]");
            // Screen readers get the single Display form rather than the visual split into lines.
            content.AddAttribute(16, "aria-label", address.Display);
            content.AddContent(17, Lines(address));
            content.CloseElement();
            content.OpenElement(19, "p");
            content.AddAttribute(20, "class", "m-0 mt-3 text-center text-callout text-label-secondary");
            content.AddContent(21, Messages.YourAddress.Lead);
            content.CloseElement();
        }));
        builder.AddAttribute(22, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(23, "p");
            footer.AddAttribute(24, "class", "m-0 flex gap-2.5 rounded-[16px] bg-warning/14 px-4 py-3.5 text-callout text-warning");
            footer.AddAttribute(25, "role", "note");
            footer.OpenComponent<Icon>(26);
            footer.AddComponentParameter(27, "Shape", Session.IsBurner ? HourglassShape : WarningShape);
            footer.AddComponentParameter(28, "Class", "size-5 shrink-0");
            footer.CloseComponent();
            footer.OpenElement(30, "span");
            footer.AddContent(31, Session.IsBurner ? BurnerLead : Messages.YourAddress.NoRecovery);
            footer.CloseElement();
            footer.CloseElement();

            // The burner branch returns early, so only one of the two buttons is rendered. Each
            // button keeps its own sequence numbers, so the diff tells them apart.
            if (Session.IsBurner)
            {
                footer.OpenComponent<Button>(32);
                footer.AddComponentParameter(33, "Tone", ButtonTone.Primary);
                footer.AddComponentParameter(34, "IsWide", true);
                footer.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartBurnerAsync));
                footer.AddAttribute(36, "ChildContent", (RenderFragment)(label => label.AddContent(37, Messages.Burner.Start)));
                footer.CloseComponent();
                return;
            }

            footer.OpenComponent<Button>(38);
            footer.AddComponentParameter(39, "Tone", ButtonTone.Primary);
            footer.AddComponentParameter(40, "IsWide", true);
            footer.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Continue));
            footer.AddAttribute(42, "ChildContent", (RenderFragment)(label => label.AddContent(43, Messages.Common.Continue)));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
