/*
 * A Blazor sheet that shows the safety number derived from the user's own keys and a peer's keys,
 * and lets the user mark the peer verified, report a mismatch, or place a voice call to check. The
 * caller owns the stage through the Stage/StageChanged pair. The handlers never assign Stage
 * themselves: they ask for a new stage through StageChanged and read the result back on the next
 * parameter set. OnParametersSetAsync loads the contact and the number from the session.
 * BuildRenderTree picks header and body by stage, and the buttons reach the session's messaging,
 * the haptics, the voice check and the call media.
 */
using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Ports;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Contacts;

/// <summary>
/// The verification sheet, driven by <see cref="Stage"/>:
/// <list type="bullet">
/// <item>Compare — both moons, the safety number as a QR code and as grouped digits, then the match and
/// mismatch buttons.</item>
/// <item>Verified — the peer's moon, the verified title and lead, and a done button in the header.</item>
/// <item>Mismatch — both moons, the mismatch title and lead, then “Verify by call” and “Later”.</item>
/// </list>
/// </summary>
public class VerifyDialog : ComponentBase
{
    /// <summary>How long the verified stage shows before the haptic plays.</summary>
    public static readonly TimeSpan Full = TimeSpan.FromMilliseconds(360);

    /// <summary>The sheet is driven by its caller's stage state (null = closed).</summary>
    [Parameter]
    public VerifyStage? Stage { get; set; }

    /// <summary>
    /// Every stage change goes through this callback, and null asks the caller to close the sheet.
    /// Code after an await must re-read Stage, because the caller may have moved on.
    /// </summary>
    [Parameter]
    public EventCallback<VerifyStage?> StageChanged { get; set; }

    /// <summary>
    /// Supplies the archive, the own keys, the messaging service, the clock and the own address.
    /// When any one a step needs is null, that step quietly does nothing.
    /// </summary>
    [Inject]
    private Session Session { get; set; } = default!;

    /// <summary>The calls placed by “Verify by call”.</summary>
    [Inject]
    private CallMedia Calls { get; set; } = default!;

    /// <summary>
    /// Begin stores the peer and raises Changed, so listeners learn which peer a “Verify by call”
    /// call checks before it is dialed.
    /// </summary>
    [Inject]
    private VoiceCheck Check { get; set; } = default!;

    /// <summary>Touch haptics — played on matching and on a mismatch.</summary>
    [Inject]
    private IHaptics Haptics { get; set; } = default!;

    /// <summary>
    /// Formats with an empty name until the contact has loaded, so the first render never touches a
    /// null contact.
    /// </summary>
    private string Title => Messages.Format(Messages.Contact.VerifyTitle, _contact?.Title ?? string.Empty);

    /// <summary>
    /// The peer's address text. It is parsed into an Address for the archive lookup and also seeds
    /// the peer's moon. Text that does not parse loads nothing, and the sheet stays closed because
    /// IsOpen needs a contact.
    /// </summary>
    [EditorRequired]
    [Parameter]
    public string Symbols { get; set; } = string.Empty;

    /// <summary>
    /// Null until loaded, or when the archive has no contact for the address.
    /// </summary>
    private Contact? _contact;
    /// <summary>
    /// Starts empty so the QR code and digit groups render blank before loading.
    /// </summary>
    private SafetyNumber _number = new([]);
    /// <summary>
    /// The Symbols value whose load finished; it stops the archive from being queried again on
    /// every parameter set.
    /// </summary>
    private string? _loaded;

    protected override async Task OnParametersSetAsync()
    {
        // Loading waits until the sheet is open. If the archive or own keys are still missing,
        // _loaded stays unset, so a later parameter set tries again.
        if (Stage is null || _loaded == Symbols || Session.Archive is not { } archive || Session.Keys is not { } own
            || !Address.TryParse(Symbols, out var peer))
        {
            return;
        }

        // peer is non-null here because TryParse returned true.
        _contact = await archive.ContactAsync(peer!, CancellationToken.None);
        // A contact missing from the archive still marks this Symbols as loaded. It is not looked
        // up again until Symbols changes.
        _number = _contact is not null ? SafetyNumber.Between(own, _contact.Keys) : new SafetyNumber([]);
        _loaded = Symbols;
    }

    /// <summary>
    /// Asks the caller for a null stage; the dialog then closes because IsOpen needs a non-null
    /// Stage.
    /// </summary>
    private Task CloseAsync() => StageChanged.InvokeAsync(null);

    /// <summary>Marks the peer's keys verified (safety numbers matched), holds briefly, then plays a haptic if still verified.</summary>
    private async Task MatchAsync()
    {
        // Does nothing before the contact has loaded or while the session has no messaging
        // service.
        if (_contact is null || Session.Correspondence is not { } messaging)
        {
            return;
        }

        await messaging.VerifyAsync(_contact.Address, CancellationToken.None);
        // The same name again, through the session, so the chat's title and panel learn of the change.
        await Session.RenameAsync(_contact.Address, _contact.Name, CancellationToken.None);
        // Updates only the local copy. The guard on _loaded blocks a reload, so without this the
        // “verified on” line would not appear if the sheet returned to Compare.
        _contact = _contact with { VerifiedAt = Session.Clock.GetUtcNow() };
        // The hold matches the 360ms transition on the verified moon, so the haptic lands as the
        // animation ends.
        await StageChanged.InvokeAsync(VerifyStage.Verified);
        await Task.Delay(Full);
        // Stage is read again after the 360ms wait. If the user closed the sheet or the caller
        // changed stage in the meantime, no success haptic plays.
        if (Stage == VerifyStage.Verified)
        {
            Haptics.Play(Haptic.Success);
        }
    }

    /// <summary>Switches to the mismatch stage, which offers to verify by call.</summary>
    private Task MismatchAsync()
    {
        // The warning plays before the stage request, whether or not the caller then shows the
        // mismatch stage.
        Haptics.Play(Haptic.Warning);
        return StageChanged.InvokeAsync(VerifyStage.Mismatch);
    }

    /// <summary>
    /// “Verify by call”: announces the peer through <see cref="VoiceCheck"/>, closes the sheet and dials the peer.
    /// </summary>
    private async Task VerifyByCallAsync()
    {
        if (_contact is null)
        {
            return;
        }

        // Order matters: the peer is announced first, then the sheet closes, then the audio-only
        // call is dialed. Listeners therefore know the peer before the call starts.
        Check.Begin(_contact.Address);
        await StageChanged.InvokeAsync(null);
        await Calls.DialAsync(_contact.Address, hasVideo: false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // In the verified stage the dialog is narrow, its title is hidden, and the header action
        // shows the done button.
        var verified = Stage == VerifyStage.Verified;

        builder.OpenComponent<Dialog>(0);
        // Both a stage and a loaded contact are needed. An unknown or unparsable address keeps the
        // sheet closed even while the caller holds a stage.
        builder.AddComponentParameter(1, "IsOpen", Stage is not null && _contact is not null);
        builder.AddComponentParameter(2, "IsWide", !verified);
        builder.AddComponentParameter(3, "IsTitleHidden", verified);
        // Only the compare stage is shown as a page.
        builder.AddComponentParameter(4, "IsPage", Stage == VerifyStage.Compare);
        // In the verified stage the dialog title carries the verified text. The matching heading
        // in the body is aria-hidden, so it is not announced twice.
        builder.AddComponentParameter(5, "Title", verified ? Messages.Contact.VerifiedTitle : Title);
        builder.AddComponentParameter(6, "CloseLabel", Messages.Common.Close);
        builder.AddComponentParameter(7, "OnClose", EventCallback.Factory.Create(this, CloseAsync));
        // The header action is empty in every stage but Verified. There it is a round check-mark
        // button that closes the sheet.
        builder.AddAttribute(8, "Action", (RenderFragment)(action =>
        {
            if (Stage != VerifyStage.Verified)
            {
                return;
            }

            action.OpenElement(9, "button");
            action.AddAttribute(10, "type", "button");
            action.AddAttribute(11, "class", "focus-ring grid size-8 shrink-0 cursor-pointer place-items-center rounded-full border-0 bg-accent p-0 text-on-accent transition hover:bg-accent-hover active:scale-97 phone:size-12");
            action.AddAttribute(12, "aria-label", Messages.Common.Done);
            action.AddAttribute(13, "title", Messages.Common.Done);
            action.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            action.OpenComponent<Icon>(15);
            action.AddComponentParameter(16, "Shape", "<path d=\"M20 6 9 17l-5-5\" />");
            action.AddComponentParameter(17, "Class", "size-4 phone:size-6");
            action.AddComponentParameter(18, "Stroke", 3d);
            action.CloseComponent();
            action.CloseElement();
        }));
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
        {
            // Verified and Mismatch return early. Compare and any other value, null included, fall
            // through to the compare layout below.
            switch (Stage)
            {
                case VerifyStage.Verified:
                    content.OpenElement(20, "span");
                    // Starts scaled and transparent and animates in over 360ms, the same span as
                    // Full.
                    content.AddAttribute(21, "class", "mx-auto mt-0.5 grid size-[180px] shrink-0 place-items-center rounded-full bg-[radial-gradient(circle,color-mix(in_srgb,var(--a-accent-primary)_55%,transparent)_0%,transparent_70%)] motion-safe:starting:scale-90 motion-safe:starting:opacity-0 transition duration-[360ms]");
                    content.AddAttribute(22, "aria-hidden", "true");
                    content.OpenComponent<Moon>(23);
                    content.AddComponentParameter(24, "Seed", Symbols);
                    content.AddComponentParameter(25, "Size", 96);
                    content.CloseComponent();
                    content.CloseElement();

                    content.OpenElement(27, "p");
                    content.AddAttribute(28, "class", "m-0 text-center text-title2 font-bold text-label");
                    content.AddAttribute(29, "aria-hidden", "true");
                    content.AddContent(30, Messages.Contact.VerifiedTitle);
                    content.CloseElement();

                    content.OpenElement(32, "p");
                    content.AddAttribute(33, "class", "m-0 -mt-1 mb-1 text-center text-body text-label phone:mb-6 phone:text-label-secondary");
                    content.AddContent(34, Messages.Format(Messages.Contact.VerifiedLead, _contact?.Title ?? string.Empty));
                    content.CloseElement();
                    return;

                case VerifyStage.Mismatch:
                    // Moons(70) spreads the pair wider than compare does: the container is 88+70 =
                    // 158px and the own moon starts 70px from the left.
                    content.AddContent(35, Moons(70));

                    content.OpenElement(36, "p");
                    content.AddAttribute(37, "class", "m-0 text-center text-title2 font-bold text-label");
                    content.AddContent(38, Messages.Contact.MismatchTitle);
                    content.CloseElement();

                    content.OpenElement(40, "p");
                    content.AddAttribute(41, "class", "m-0 text-center text-body text-label phone:text-label-secondary");
                    content.AddContent(42, Messages.Contact.MismatchLead);
                    content.CloseElement();

                    // Fixed-height spacer before the two buttons.
                    content.AddMarkupContent(43, "<span class=\"h-1.5 shrink-0\"></span>");

                    content.OpenComponent<Button>(44);
                    content.AddComponentParameter(45, "Tone", ButtonTone.Primary);
                    content.AddComponentParameter(46, "IsLarge", true);
                    content.AddComponentParameter(47, "IsWide", true);
                    content.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, VerifyByCallAsync));
                    content.AddAttribute(49, "ChildContent", (RenderFragment)(label => label.AddContent(50, Messages.Contact.VerifyByCall)));
                    content.CloseComponent();

                    content.OpenComponent<Button>(52);
                    content.AddComponentParameter(53, "IsLarge", true);
                    content.AddComponentParameter(54, "IsWide", true);
                    content.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                    content.AddAttribute(56, "ChildContent", (RenderFragment)(label => label.AddContent(57, Messages.Contact.VerifyLater)));
                    content.CloseComponent();
                    return;
            }

            // Moons(58) gives a 146px container with the own moon at 58px. It overlaps the 88px
            // peer moon by 30px.
            content.AddContent(58, Moons(58));

            content.OpenElement(59, "p");
            content.AddAttribute(60, "class", "m-0 text-center text-body text-label phone:text-label-secondary");
            content.AddContent(61, Messages.Contact.VerifyLead);
            content.CloseElement();

            content.OpenElement(62, "div");
            content.AddAttribute(63, "class", "flex flex-col items-center gap-3.5 rounded-[18px] border border-solid border-tint/10 bg-tint/8 pt-4 pb-[18px] phone:gap-[18px] phone:rounded-[22.5px] phone:pt-5 phone:pb-[22px]");

            content.OpenElement(64, "span");
            content.AddAttribute(65, "class", "size-[150px] shrink-0 rounded-[16px] bg-white p-2.5 phone:size-[188px] phone:rounded-[20px] phone:p-3");
            content.OpenComponent<Qr>(66);
            // The QR code encodes the number's string form; it is empty until a contact has
            // loaded.
            content.AddComponentParameter(67, "Text", _number.ToString());
            // Seeded from the own address, which may be null when the session has no address.
            content.AddComponentParameter(68, "Seed", Session.Address?.Symbols);
            content.AddComponentParameter(69, "Label", Messages.Contact.SafetyNumber);
            content.CloseComponent();
            content.CloseElement();

            content.OpenElement(71, "span");
            content.AddAttribute(72, "class", "grid grid-cols-3 gap-x-10 gap-y-0.5 font-code text-[19px]/6 font-medium text-label tabular-nums phone:gap-x-[50px] phone:gap-y-[3px] phone:text-[24px]/[30px]");
            content.AddAttribute(73, "role", "list");
            content.AddAttribute(74, "aria-label", Messages.Contact.SafetyNumber);
            // One list item per group, laid out three per row by the grid above.
            foreach (var group in _number.Groups)
            {
                content.OpenElement(75, "span");
                content.AddAttribute(76, "role", "listitem");
                content.AddContent(77, group);
                content.CloseElement();
            }

            content.CloseElement();

            // Shown only once the contact has a verification time, either from the archive or set
            // locally by MatchAsync.
            if (_contact?.VerifiedAt is { } verifiedAt)
            {
                content.OpenElement(78, "span");
                content.AddAttribute(79, "class", "inline-flex items-center gap-1 text-callout text-label-secondary");
                content.OpenComponent<Icon>(80);
                content.AddComponentParameter(81, "Shape", "<path d=\"M3.85 8.62a4 4 0 0 1 4.78-4.77 4 4 0 0 1 6.74 0 4 4 0 0 1 4.78 4.78 4 4 0 0 1 0 6.74 4 4 0 0 1-4.77 4.78 4 4 0 0 1-6.75 0 4 4 0 0 1-4.78-4.77 4 4 0 0 1 0-6.76Z\" /> <path d=\"m16 9-5.5 5.5L8 12\" />");
                content.AddComponentParameter(82, "Class", "size-3.5");
                content.AddComponentParameter(83, "Stroke", 2.25);
                content.CloseComponent();
                content.OpenElement(84, "span");
                content.AddAttribute(85, "class", "inline-block first-letter:uppercase");
                content.AddContent(86, Messages.Contact.VerifiedOn);
                content.AddContent(87, " ");
                content.AddContent(88, Times.Day(verifiedAt));
                content.CloseElement();
                content.CloseElement();
            }

            content.CloseElement();

            // On phones this flexible spacer pushes the buttons to the bottom of the page.
            content.AddMarkupContent(89, "<span class=\"hidden phone:block phone:flex-1\"></span>");

            content.OpenComponent<Button>(90);
            content.AddComponentParameter(91, "Tone", ButtonTone.Primary);
            content.AddComponentParameter(92, "IsLarge", true);
            content.AddComponentParameter(93, "IsWide", true);
            content.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MatchAsync));
            content.AddAttribute(95, "ChildContent", (RenderFragment)(label => label.AddContent(96, Messages.Contact.Matches)));
            content.CloseComponent();

            content.OpenComponent<Button>(98);
            content.AddComponentParameter(99, "IsLarge", true);
            content.AddComponentParameter(100, "IsWide", true);
            content.AddComponentParameter(101, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MismatchAsync));
            content.AddAttribute(102, "ChildContent", (RenderFragment)(label => label.AddContent(103, Messages.Contact.Mismatch)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The peer's moon and the own moon side by side, the own one <paramref name="step"/> pixels to the right.</summary>
    private RenderFragment Moons(int step) => builder =>
    {
        builder.OpenElement(104, "span");
        builder.AddAttribute(105, "class", "relative mx-auto mt-0.5 h-[92px] shrink-0 phone:[zoom:1.25]");
        // Sized so the own moon ends at the right edge. For example, step 58 gives width 146 = 58
        // + 88.
        builder.AddAttribute(106, "style", "width:" + (88 + step) + "px");
        builder.AddAttribute(107, "aria-hidden", "true");

        builder.OpenElement(108, "span");
        builder.AddAttribute(109, "class", "absolute top-0.5 left-0");
        builder.OpenComponent<Moon>(110);
        builder.AddComponentParameter(111, "Seed", Symbols);
        builder.AddComponentParameter(112, "Size", 88);
        builder.CloseComponent();
        builder.CloseElement();

        // The own moon sits in a 92px circle with the elevated background, which outlines it where
        // it overlaps the peer's moon.
        builder.OpenElement(114, "span");
        builder.AddAttribute(115, "class", "absolute top-0 grid size-[92px] place-items-center rounded-full bg-(--a-water-bg-elevated)");
        // The wrapper is 4px wider than the 88px moon, so shifting it left by 2 puts the moon's
        // own edge exactly step pixels from the peer's. For example, step 58 gives left 56 and the
        // moon at 58. The peer's top-0.5 offset likewise lines the two moons up vertically.
        builder.AddAttribute(116, "style", "left:" + (step - 2) + "px");
        builder.OpenComponent<Moon>(117);
        builder.AddComponentParameter(118, "Seed", Session.Address?.Symbols);
        builder.AddComponentParameter(119, "Size", 88);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    };
}
