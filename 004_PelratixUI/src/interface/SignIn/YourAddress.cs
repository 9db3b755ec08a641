/*
 * Shows the address the session derived and offers the next sign-in step. On initialization the
 * page checks that the session has reached the derived stage with a relay, and redirects home
 * otherwise. For a burner session it starts a one-minute timer that re-renders the page, so the
 * shown erase time keeps moving. The render tree wraps a moon seeded by the address, the address
 * text and a footer in an onboarding step. The footer either starts the burner session and goes to
 * chats, or continues to the passcode page.
 */
using Pelratix.Core.Identities;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.SignIn;

/// <summary>The address the session derived, shown before the next sign-in step.</summary>
[Route("/address")]
public class YourAddress : ComponentBase, IDisposable
{
    [Inject] Client.Sessions.Session Session { get; set; } = null!;
    [Inject] NavigationManager Navigation { get; set; } = null!;

    static string Lines(Address address) => AddressLines.Of(address);

    /// <summary>A burner's welcome — erased on a timer.</summary>
    string BurnerLead => Messages.Format(
        Messages.Burner.Lead,
        Times.Clock(Session.Clock.GetUtcNow() + Client.Sessions.Session.BurnerLifetime));

    /// <summary>The live countdown under the burner lead.</summary>
    System.Threading.ITimer? _minute;

    protected override void OnInitialized()
    {
        // Guards against direct navigation. Without a derived session and a relay there is nothing
        // to show, so the page redirects home, replacing this entry in history.
        if (Session.Stage is not Client.Sessions.Stage.Derived || Session.Relay is null)
        {
            Navigation.NavigateTo("/", replace: true);
            // Returning here means no timer is started for a page that is leaving, so `_minute`
            // stays null and `Dispose` has nothing to release.
            return;
        }
        // The timer first fires one minute after initialization and then every minute.
        // `InvokeAsync` moves the `StateHasChanged` call onto the renderer's context, and each
        // re-render recomputes `BurnerLead` from the current clock.
        if (Session.IsBurner)
            _minute = Session.Clock.CreateTimer(_ => InvokeAsync(StateHasChanged),
                                                null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// `_minute` is null for non-burner sessions and after the redirect, which the null-conditional
    /// call allows for.
    /// </summary>
    public void Dispose() => _minute?.Dispose();

    /// <summary>
    /// Navigates without `replace`, so going back from the passcode page returns here.
    /// </summary>
    void Continue() => Navigation.NavigateTo("/passcode");

    async Task StartBurnerAsync()
    {
        // Finishes the session with a null first argument and no cancellation. Navigation waits
        // until this completes.
        await Session.FinishAsync(null, System.Threading.CancellationToken.None);
        // Replacing the history entry keeps the back button from returning to this sign-in step.
        Navigation.NavigateTo("/chats", replace: true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing while the session has no address, for example during the redirect from
        // `OnInitialized`.
        if (Session.Address is not { } address)
            return;

        builder.OpenComponent<OnboardingStep>(0);
        builder.AddComponentParameter(1, "BackTo", "/server");
        builder.AddComponentParameter(2, "Current", 2);
        // A total of 0 is passed for a burner session and 4 otherwise. The current step is 2 in
        // both cases.
        builder.AddComponentParameter(3, "Total", Session.IsBurner ? 0 : 4);
        builder.AddComponentParameter(4, "Title", Session.IsBurner ? Messages.Burner.Title : Messages.YourAddress.Title);
        builder.AddAttribute(5, "Top", Top(address));
        builder.AddAttribute(6, "ChildContent", Body(address));
        builder.AddAttribute(7, "Footer", (RenderFragment)Footer);
        builder.CloseComponent();
    }

    /// <summary>The address's moon, seeded by its symbols.</summary>
    static RenderFragment Top(Address address) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "mt-[17px] mb-[43px] flex phone:mt-[30px] justify-center");
        builder.OpenComponent<Moon>(2);
        builder.AddComponentParameter(3, "Seed", address.Symbols);
        builder.AddComponentParameter(4, "Size", 144);
        builder.AddComponentParameter(5, "IsBare", true);
        builder.AddComponentParameter(6, "IsGlowing", true);
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>The address itself and the lead under it.</summary>
    static RenderFragment Body(Address address) => builder =>
    {
        builder.OpenElement(0, "p");
        // `whitespace-pre-line` keeps the line breaks from `Lines`. The ltr direction with
        // isolation keeps the address in left-to-right order inside right-to-left text.
        builder.AddAttribute(1, "class", "m-0 mt-3 text-center font-code text-mono-title font-medium whitespace-pre-line [direction:ltr] [unicode-bidi:isolate]");
        // Screen readers get the single `Display` form rather than the split visual lines.
        builder.AddAttribute(2, "aria-label", address.Display);
        builder.AddContent(3, Lines(address));
        builder.CloseElement();

        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "m-0 mt-3 text-center text-callout text-label-secondary");
        builder.AddContent(6, Messages.YourAddress.Lead);
        builder.CloseElement();
    };

    /// <summary>The warning note and the way on — a burner starts here, anyone else continues.</summary>
    void Footer(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "m-0 flex gap-2.5 rounded-[16px] bg-warning/14 px-4 py-3.5 text-callout text-warning");
        builder.AddAttribute(2, "role", "note");
        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Shape", Session.IsBurner
            ? "<line x1=\"10\" x2=\"14\" y1=\"2\" y2=\"2\" /> <line x1=\"12\" x2=\"15\" y1=\"14\" y2=\"11\" /> <circle cx=\"12\" cy=\"14\" r=\"8\" />"
            : "<path d=\"m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3\" /> <path d=\"M12 9v4\" /> <path d=\"M12 17h.01\" />");
        builder.AddComponentParameter(5, "Class", "size-5 shrink-0");
        builder.CloseComponent();
        builder.OpenElement(6, "span");
        builder.AddContent(7, Session.IsBurner ? BurnerLead : Messages.YourAddress.NoRecovery);
        builder.CloseElement();
        builder.CloseElement();

        // The burner branch returns early. Its button uses sequence numbers 8–12, and the continue
        // button uses 13–17, so the two buttons never share sequence numbers in the render tree.
        if (Session.IsBurner)
        {
            builder.OpenComponent<Button>(8);
            builder.AddComponentParameter(9, "Tone", ButtonTone.Primary);
            builder.AddComponentParameter(10, "IsWide", true);
            builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartBurnerAsync));
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(content => content.AddContent(0, Messages.Burner.Start)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<Button>(13);
        builder.AddComponentParameter(14, "Tone", ButtonTone.Primary);
        builder.AddComponentParameter(15, "IsWide", true);
        builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Continue));
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(content => content.AddContent(0, Messages.Common.Continue)));
        builder.CloseComponent();
    }
}
