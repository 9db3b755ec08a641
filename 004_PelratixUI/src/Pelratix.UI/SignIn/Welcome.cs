/*
 * Renders the welcome page by building its render tree by hand instead of from markup. On a
 * linked-only host it hands the whole page to BrowserWelcome, passing the erased flag and the link
 * callback. Otherwise it builds two layouts on every render, one under the class handheld and one
 * under the class computer. Both layouts share the HasAccepted consent flag, which BeginAsync and
 * LinkToPhone check before acting, and the WasErased flag, which is taken from Session once at
 * initialization. Starting a session awaits Session.BeginAsync and then navigates to "/server".
 */
using Pelratix.Client.Sessions;
using Pelratix.UI.Design;
using Pelratix.UI.Entry;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.SignIn;

/// <summary>First screen of a fresh sign-in: pitch, the three facts, and the terms consent.</summary>
[Route("/welcome")]
public class Welcome : ComponentBase
{
    /// <summary>Isolation scope of this page's stylesheet.</summary>
    const string Scope = "b-taqa3ofh1f";

    /// <summary>
    /// The framework sets these injected services before OnInitialized runs. The null! initializers
    /// only silence nullable warnings, so none of these can be used in a constructor.
    /// </summary>
    [Inject] Session Session { get; set; } = null!;
    [Inject] NavigationManager Navigation { get; set; } = null!;
    [Inject] HostKind Host { get; set; } = null!;

    /// <summary>
    /// Copied from Session once and never changed afterwards, so both layouts show the same erased
    /// notice on every render.
    /// </summary>
    bool WasErased;
    /// <summary>
    /// Consent state. It starts false and is set by the handheld checkbox or by the desktop
    /// TermsConsent component. Every render reads it to enable or disable the action buttons.
    /// </summary>
    bool HasAccepted;

    protected override void OnInitialized()
    {
        // The flag is read before it is cleared, so the notice appears on this visit only.
        // Swapping the two lines would always yield false.
        WasErased = Session.WasErased;
        Session.WasErased = false;
    }

    /// <summary>
    /// The expression body builds a new list on each access, which means once per handheld render.
    /// Each tuple holds raw SVG shape markup for Glass.Icon's Shape parameter, followed by a title
    /// and a body text from Messages.
    /// </summary>
    static IReadOnlyList<(string Icon, string Title, string Text)> Facts => [
        ("<path d=\"M2.586 17.414A2 2 0 0 0 2 18.828V21a1 1 0 0 0 1 1h3a1 1 0 0 0 1-1v-1a1 1 0 0 1 1-1h1a1 1 0 0 0 1-1v-1a1 1 0 0 1 1-1h.172a2 2 0 0 0 1.414-.586l.814-.814a6.5 6.5 0 1 0-4-4z\" /> <circle cx=\"16.5\" cy=\"7.5\" r=\".5\" fill=\"currentColor\" />", Messages.Welcome.FactKeyTitle, Messages.Welcome.FactKey),
        ("<rect width=\"18\" height=\"11\" x=\"3\" y=\"11\" rx=\"2\" ry=\"2\" /> <path d=\"M7 11V7a5 5 0 0 1 10 0v4\" />", Messages.Welcome.FactSealedTitle, Messages.Welcome.FactSealed),
        ("<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M12 6v6l4 2\" />", Messages.Welcome.FactNothingKeptTitle, Messages.Welcome.FactNothingKept)];

    async Task BeginAsync(bool isBurner)
    {
        // Repeats the buttons' disabled state. A click that arrives while consent is unchecked
        // does nothing.
        if (!HasAccepted)
            return;
        // Navigation waits for the session to start. If BeginAsync throws, the exception passes
        // through the event callback and no navigation happens.
        await Session.BeginAsync(isBurner);
        Navigation.NavigateTo("/server");
    }

    void LinkToPhone()
    {
        // On a linked-only host this page builds BrowserWelcome instead of its own consent
        // controls, so linking there does not depend on HasAccepted.
        if (HasAccepted || Host.IsLinkedOnly)
            Navigation.NavigateTo("/link");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Host.IsLinkedOnly)
        {
            builder.OpenComponent<BrowserWelcome>(0);
            builder.AddComponentParameter(1, "WasErased", WasErased);
            builder.AddComponentParameter(2, "OnLink", EventCallback.Factory.Create(this, LinkToPhone));
            builder.CloseComponent();
            return;
        }

        // Each region gives its layout a separate sequence-number space. That lets BuildHandheld
        // and BuildComputer both number from 0 without their entries colliding in the diff.
        builder.OpenRegion(3);
        BuildHandheld(builder);
        builder.CloseRegion();

        builder.OpenRegion(4);
        BuildComputer(builder);
        builder.CloseRegion();
    }

    /// <summary>The phone-sized layout: mark, facts, consent and the two ways in.</summary>
    void BuildHandheld(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal constants in source order, and the diff matches elements
        // across renders by them. New markup should take fresh constants rather than computed
        // values.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "handheld");
        // Scope is added as a bare attribute with no value, which is how the page's isolated
        // stylesheet matches its elements. Every element here carries it, but child components
        // such as Glass.Icon do not receive it.
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex h-full min-h-0 w-full flex-col overflow-auto bg-linear-135 from-chat-bg-1 via-chat-bg-3 to-chat-bg-2 font-sans text-label");
        builder.AddAttribute(5, Scope);

        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "mx-auto flex w-full max-w-[500px] flex-1 flex-col px-6 pt-[calc(96px+var(--safe-top))]");
        builder.AddAttribute(8, "aria-labelledby", "welcome-tagline");
        builder.AddAttribute(9, Scope);

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "flex justify-center");
        builder.AddAttribute(12, Scope);
        builder.OpenComponent<Glass.Logo>(13);
        builder.CloseComponent();
        builder.CloseElement();

        // Sequences 14 to 18 appear only when WasErased is true. Because they are constants, the
        // diff still lines up the elements that follow.
        if (WasErased)
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "m-0 mt-4 text-center text-callout text-warning");
            builder.AddAttribute(16, "role", "alert");
            builder.AddAttribute(17, Scope);
            builder.AddContent(18, Messages.Unlock.Erased);
            builder.CloseElement();
        }

        builder.OpenElement(19, "h1");
        builder.AddAttribute(20, "id", "welcome-tagline");
        builder.AddAttribute(21, "class", "m-0 mt-7 text-center text-[22px]/7 font-semibold text-balance whitespace-pre-line");
        builder.AddAttribute(22, Scope);
        builder.AddContent(23, Messages.Welcome.Tagline);
        builder.CloseElement();

        builder.OpenElement(24, "ul");
        builder.AddAttribute(25, "class", "m-0 mt-9 flex list-none flex-col gap-[18px] p-0");
        builder.AddAttribute(26, Scope);
        // The same sequences, 27 to 44, repeat for every fact, so the diff matches list items by
        // position. With three facts, three li elements are produced.
        foreach ((string icon, string title, string text) in Facts)
        {
            builder.OpenElement(27, "li");
            builder.AddAttribute(28, "class", "flex gap-3.5");
            builder.AddAttribute(29, Scope);

            builder.OpenComponent<Glass.Icon>(30);
            builder.AddComponentParameter(31, "Shape", icon);
            builder.AddComponentParameter(32, "Class", "size-[26px] shrink-0 text-accent");
            builder.AddComponentParameter(33, "Stroke", 1.5);
            builder.CloseComponent();

            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "flex min-w-0 flex-col gap-0.5");
            builder.AddAttribute(36, Scope);

            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "text-body font-semibold");
            builder.AddAttribute(39, Scope);
            builder.AddContent(40, title);
            builder.CloseElement();

            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "text-callout text-label-secondary");
            builder.AddAttribute(43, Scope);
            builder.AddContent(44, text);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement(); // section

        builder.OpenElement(45, "footer");
        builder.AddAttribute(46, "class", "mx-auto flex w-full max-w-[500px] shrink-0 flex-col items-center px-6 pt-6 pb-[max(34px,var(--safe-bottom))] text-center");
        builder.AddAttribute(47, Scope);

        builder.OpenElement(48, "label");
        builder.AddAttribute(49, "class", "inline-flex cursor-pointer items-center gap-2.5 text-callout");
        builder.AddAttribute(50, Scope);

        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "relative grid size-[22px] shrink-0 place-items-center");
        builder.AddAttribute(53, Scope);

        builder.OpenElement(54, "input");
        builder.AddAttribute(55, "type", "checkbox");
        builder.AddAttribute(56, "class", "peer focus-ring absolute inset-0 m-0 cursor-pointer appearance-none rounded-full border-2 border-solid border-accent checked:bg-accent");
        // The checked attribute follows HasAccepted, and onchange writes back to it, which keeps
        // the box and the flag in step.
        builder.AddAttribute(57, "checked", HasAccepted);
        // Only a boolean true counts as consent, so null or any other value gives false. Because
        // the callback is bound to this component, the page re-renders afterwards and the buttons'
        // IsDisabled updates.
        builder.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, change => HasAccepted = change.Value is true));
        builder.AddAttribute(59, Scope);
        builder.CloseElement();

        builder.OpenComponent<Glass.Icon>(60);
        builder.AddComponentParameter(61, "Shape", "<path d=\"M20 6 9 17l-5-5\" />");
        // The check mark sits over the input. pointer-events-none lets clicks reach the checkbox,
        // and peer-checked shows the mark only while the box is checked.
        builder.AddComponentParameter(62, "Class", "pointer-events-none relative size-3.5 text-on-accent opacity-0 peer-checked:opacity-100");
        builder.AddComponentParameter(63, "Stroke", 3d);
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(64, "span");
        builder.AddAttribute(65, Scope);
        // TermsConsent.Before and TermsConsent.After surround the terms link, so the handheld
        // sentence is assembled here from those parts.
        builder.AddContent(66, TermsConsent.Before);
        builder.OpenElement(67, "a");
        builder.AddAttribute(68, "class", "inline-link");
        builder.AddAttribute(69, "href", "https://messenger.example/terms");
        builder.AddAttribute(70, "target", "_blank");
        // The link opens a new tab, and noopener noreferrer keeps that tab from reaching back to
        // this page.
        builder.AddAttribute(71, "rel", "noopener noreferrer");
        builder.AddAttribute(72, Scope);
        builder.AddContent(73, Messages.Welcome.TermsLink);
        builder.CloseElement();
        builder.AddContent(74, TermsConsent.After);
        builder.CloseElement();

        builder.CloseElement(); // label

        builder.OpenElement(75, "p");
        builder.AddAttribute(76, "class", "m-0 mt-3 text-subheadline text-label-secondary");
        builder.AddAttribute(77, Scope);
        builder.AddContent(78, Messages.Welcome.TermsNote);
        builder.CloseElement();

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "mt-[30px] flex w-full flex-col gap-3");
        builder.AddAttribute(81, Scope);

        builder.OpenComponent<Glass.Button>(82);
        builder.AddComponentParameter(83, "Tone", ButtonTone.Primary);
        builder.AddComponentParameter(84, "IsWide", true);
        builder.AddComponentParameter(85, "IsDisabled", !HasAccepted);
        // The lambda returns BeginAsync's task, which the callback awaits before the component
        // re-renders.
        builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginAsync(false)));
        // Child content is a separate fragment with its own builder, so its sequence numbers start
        // again at 0.
        builder.AddAttribute(87, "ChildContent", (RenderFragment)(content => content.AddContent(0, Messages.Welcome.Create)));
        builder.CloseComponent();

        builder.OpenComponent<Glass.Button>(88);
        builder.AddComponentParameter(89, "IsWide", true);
        builder.AddComponentParameter(90, "IsDisabled", !HasAccepted);
        // This is the only burner path on the handheld layout. It passes true, while the primary
        // button above passes false.
        builder.AddComponentParameter(91, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginAsync(true)));
        builder.AddAttribute(92, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Glass.Icon>(0);
            content.AddComponentParameter(1, "Shape", "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M12 6v6l4 2\" />");
            content.AddComponentParameter(2, "Class", "size-5 shrink-0");
            content.CloseComponent();
            content.AddContent(3, Messages.Welcome.Burner);
        }));
        builder.CloseComponent();

        builder.CloseElement(); // buttons
        builder.CloseElement(); // footer
        builder.CloseElement();
        builder.CloseElement(); // .handheld
    }

    /// <summary>The desktop layout: one glass card offering to link to a phone or start apart.</summary>
    void BuildComputer(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "computer");
        builder.AddAttribute(2, Scope);

        builder.OpenComponent<Screen>(3);
        builder.AddComponentParameter(4, "Backdrop", (BackdropKind?)BackdropKind.NightPlain);
        builder.AddComponentParameter(5, "IsCentered", true);
        builder.AddComponentParameter(6, "IsColumn", false);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(screen =>
        {
            screen.OpenComponent<GlassCard>(0);
            // The method group becomes a RenderFragment that runs when GlassCard renders its
            // content. At that point it reads the current HasAccepted and WasErased.
            screen.AddAttribute(1, "ChildContent", (RenderFragment)BuildCard);
            screen.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the desktop card content into the builder that GlassCard supplies, with its own
    /// sequence numbering starting from 0.
    /// </summary>
    void BuildCard(RenderTreeBuilder card)
    {
        card.OpenComponent<Design.Logo>(0);
        card.CloseComponent();

        if (WasErased)
        {
            card.OpenElement(1, "p");
            card.AddAttribute(2, "class", "erased");
            card.AddAttribute(3, "role", "alert");
            card.AddAttribute(4, Scope);
            card.AddContent(5, Messages.Unlock.Erased);
            card.CloseElement();
        }

        card.OpenElement(6, "h1");
        card.AddAttribute(7, "class", "headline");
        card.AddAttribute(8, Scope);
        card.AddContent(9, Messages.Welcome.ComputerTitle);
        card.CloseElement();

        card.OpenElement(10, "p");
        card.AddAttribute(11, "class", "lead");
        card.AddAttribute(12, Scope);
        card.AddContent(13, Messages.Welcome.ComputerLead);
        card.CloseElement();

        card.OpenComponent<TermsConsent>(14);
        card.AddComponentParameter(15, "IsCentered", true);
        card.AddComponentParameter(16, "IsAccepted", HasAccepted);
        // IsAccepted together with IsAcceptedChanged forms a two-way binding. TermsConsent reports
        // changes here, and this component re-renders with the new value.
        card.AddComponentParameter(17, "IsAcceptedChanged", EventCallback.Factory.Create<bool>(this, value => HasAccepted = value));
        card.CloseComponent();

        card.OpenElement(18, "div");
        card.AddAttribute(19, "class", "actions");
        card.AddAttribute(20, Scope);

        card.OpenComponent<Design.Button>(21);
        card.AddComponentParameter(22, "IsDisabled", !HasAccepted);
        // This path runs only when IsLinkedOnly is false, so LinkToPhone requires HasAccepted,
        // matching the button's disabled state.
        card.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create(this, LinkToPhone));
        card.AddAttribute(24, "ChildContent", (RenderFragment)(content => content.AddContent(0, Messages.Welcome.LinkToPhone)));
        card.CloseComponent();

        // A literal newline text node between the two buttons gives the same whitespace that a
        // line break between them would give in markup.
        card.AddMarkupContent(25, "\n");

        card.OpenComponent<Design.Button>(26);
        card.AddComponentParameter(27, "Kind", ButtonKind.Soft);
        card.AddComponentParameter(28, "IsDisabled", !HasAccepted);
        // The desktop card always starts a non-burner session and offers no burner option.
        card.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create(this, () => BeginAsync(false)));
        card.AddAttribute(30, "ChildContent", (RenderFragment)(content => content.AddContent(0, Messages.Welcome.CreateSeparate)));
        card.CloseComponent();

        card.CloseElement();

        card.OpenElement(31, "p");
        card.AddAttribute(32, "class", "note");
        card.AddAttribute(33, Scope);
        card.AddContent(34, Messages.Welcome.ComputerNote);
        card.CloseElement();
    }
}
