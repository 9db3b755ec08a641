/*
 * Runs the onboarding page where a passcode is chosen by typing it twice. The entries live in
 * `_draft`, which is rebuilt on each keystroke, and the note, counter and Set button are all
 * worked out from it on every render. SetAsync hands the first entry to `Session.FinishAsync`.
 * Once the session reports `Stage.Open`, the page either moves straight to `/wake` or, when the
 * device reports some biometry, raises a full-screen offer over the `OnboardingStep` frame. The
 * draft is kept until GoOn, because enabling biometrics sends the same passcode a second time.
 */
using Pelratix.Client.Locking;
using Pelratix.Client.Sessions;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Entry;

/// <summary>The entering the passcode by which the whole app is locked, and the offer to let the device's sensor answer for it instead.</summary>
[Route("/passcode")]
public class Passcode : ComponentBase
{
    private const string LockShape = "<rect width=\"18\" height=\"11\" x=\"3\" y=\"11\" rx=\"2\" ry=\"2\" /> <path d=\"M7 11V7a5 5 0 0 1 10 0v4\" />";
    private const string FaceShape = "<path d=\"M3 7V5a2 2 0 0 1 2-2h2\" /> <path d=\"M17 3h2a2 2 0 0 1 2 2v2\" /> <path d=\"M21 17v2a2 2 0 0 1-2 2h-2\" /> <path d=\"M7 21H5a2 2 0 0 1-2-2v-2\" /> <path d=\"M8 14s1.5 2 4 2 4-2 4-2\" /> <path d=\"M9 9h.01\" /> <path d=\"M15 9h.01\" />";
    private const string InfoShape = "<circle cx=\"12\" cy=\"12\" r=\"10\" /> <path d=\"M12 16v-4\" /> <path d=\"M12 8h.01\" />";
    /// <summary>
    /// The same id is given to the note paragraph and to both entries' DescribedBy, so each field
    /// is described by the note below it.
    /// </summary>
    private const string NoteId = "passcode-note";
    /// <summary>
    /// Passed to both entries, so each one is capped at 128 characters.
    /// </summary>
    private const int MaxLength = 128;

    /// <summary>
    /// Holds both entries; the lambdas replace it with `with` copies rather than mutating it.
    /// </summary>
    private PasscodeDraft _draft = PasscodeDraft.Empty;
    /// <summary>
    /// Set only after the session has opened on a device with some biometry; GoOn clears it.
    /// </summary>
    private bool _isOfferingBiometrics;
    /// <summary>
    /// Null hides the alert; a failed attempt sets it to a message, and the next attempt clears it
    /// first.
    /// </summary>
    private string? _biometricsFailure;

    [Inject] Session Session { get; set; } = null!;
    [Inject] NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Shown while the passcode is short or trivial. Trivial wins and shows the weak message.
    /// Otherwise it counts only the first entry, so five typed characters give the entered message
    /// followed by 5.
    /// </summary>
    private string Counted => _draft.IsTrivial ? Messages.Passcode.Weak : $"{Messages.Passcode.Entered} {_draft.First.Length}";

    protected override void OnInitialized()
    {
        // Unless the session is onboarding and has a relay, it leaves for the root and replaces
        // this entry in history.
        if (Session.Stage is not Stage.Onboarding || Session.Relay is null)
            Navigation.NavigateTo("/", replace: true);
    }

    /// <summary>
    /// Reached from the form's submit, the second entry's Enter key and the footer button.
    /// </summary>
    private async Task SetAsync()
    {
        // Repeats the button's disabled rule, because an Enter submit does not pass through the
        // disabled button.
        if (!_draft.IsAcceptable)
            return;
        // Only the first entry is sent; the second served just to confirm it. The call is given no
        // cancellation.
        await Session.FinishAsync(_draft.First, CancellationToken.None);
        // If the session did not open, the page stays as it is, with the draft untouched.
        if (Session.Stage is not Stage.Open)
            return;
        // With no biometry there is nothing to offer, so the flow moves on at once.
        if (Session.Biometry is BiometryKind.None)
            GoOn();
        else
            _isOfferingBiometrics = true;
    }

    private async Task UseBiometricsAsync()
    {
        // Clears the last failure so a retry does not show an old message.
        _biometricsFailure = null;
        // Reuses the passcode still held in the draft. On a false result the offer stays open, so
        // the user can try again or choose Later.
        if (!await Session.UseBiometricsAsync(_draft.First, CancellationToken.None))
        {
            _biometricsFailure = Messages.Protection.BiometricsFailed;
            return;
        }
        GoOn();
    }

    /// <summary>
    /// Shared by the no-biometry path, a successful enable and the Later button.
    /// </summary>
    private void GoOn()
    {
        // Drops both typed entries from the component's state before leaving.
        _draft = PasscodeDraft.Empty;
        _isOfferingBiometrics = false;
        // Replace keeps the passcode page out of the back history.
        Navigation.NavigateTo("/wake", replace: true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Frames the page as step 3, with the back arrow leading to `/address`.
        builder.OpenComponent<OnboardingStep>(0);
        builder.AddComponentParameter(1, nameof(OnboardingStep.BackTo), "/address");
        builder.AddComponentParameter(2, nameof(OnboardingStep.Current), 3);
        // Linked devices get a total of zero, which hides the step dots.
        builder.AddComponentParameter(3, nameof(OnboardingStep.Total), Session.IsLinkedDevice ? 0 : 4);
        builder.AddComponentParameter(4, nameof(OnboardingStep.Shape), LockShape);
        builder.AddComponentParameter(5, nameof(OnboardingStep.Title), Messages.Passcode.Heading);
        builder.AddComponentParameter(6, nameof(OnboardingStep.Lead), Messages.Passcode.Lead);
        builder.AddAttribute(7, nameof(OnboardingStep.ChildContent), (RenderFragment)BuildForm);
        builder.AddAttribute(67, nameof(OnboardingStep.Footer), (RenderFragment)BuildFooter);
        builder.CloseComponent();

        // Rendered after the frame as a sibling; its fixed, full-inset layer covers the whole
        // step.
        if (_isOfferingBiometrics)
            BuildBiometricsOffer(builder);
    }

    /// <summary>The two entries, the note judging them, and the switch for erasing after failures.</summary>
    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "h2");
        builder.AddAttribute(9, "class", "m-0 mt-8 text-subheadline text-label-secondary uppercase");
        builder.AddContent(10, Messages.Passcode.Label);
        builder.CloseElement();

        builder.AddMarkupContent(11, "\r\n        ");
        builder.OpenElement(12, "form");
        builder.AddAttribute(13, "class", "mt-3 flex flex-col overflow-hidden rounded-[16px] bg-tint/7");
        // Submitting the form runs SetAsync, and the next line stops the browser's default submit.
        builder.AddAttribute(14, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SetAsync));
        builder.AddEventPreventDefaultAttribute(15, "onsubmit", true);

        builder.OpenComponent<TextField>(16);
        builder.AddComponentParameter(17, nameof(TextField.Label), Messages.Passcode.Label);
        builder.AddComponentParameter(18, nameof(TextField.IsSecret), true);
        builder.AddComponentParameter(19, nameof(TextField.IsInGroup), true);
        builder.AddComponentParameter(20, nameof(TextField.Value), _draft.First);
        // Each keystroke stores a new draft, which re-renders the note and the button's disabled
        // state.
        builder.AddComponentParameter(21, nameof(TextField.ValueChanged), EventCallback.Factory.Create<string>(this, (string value) => _draft = _draft with { First = value }));
        builder.AddComponentParameter(22, nameof(TextField.DescribedBy), NoteId);
        // The first entry's Enter key hint is next and the second's is done.
        builder.AddComponentParameter(23, nameof(TextField.EnterKey), "next");
        builder.AddComponentParameter(24, nameof(TextField.MaxLength), MaxLength);
        builder.CloseComponent();

        builder.AddMarkupContent(25, "\r\n            <div class=\"h-px bg-tint/8\"></div>\r\n            ");
        builder.OpenComponent<TextField>(26);
        builder.AddComponentParameter(27, nameof(TextField.Label), Messages.Passcode.Repeat);
        builder.AddComponentParameter(28, nameof(TextField.IsSecret), true);
        builder.AddComponentParameter(29, nameof(TextField.IsInGroup), true);
        builder.AddComponentParameter(30, nameof(TextField.Placeholder), Messages.Passcode.RepeatPlaceholder);
        builder.AddComponentParameter(31, nameof(TextField.Value), _draft.Second);
        builder.AddComponentParameter(32, nameof(TextField.ValueChanged), EventCallback.Factory.Create<string>(this, (string value) => _draft = _draft with { Second = value }));
        builder.AddComponentParameter(33, nameof(TextField.DescribedBy), NoteId);
        builder.AddComponentParameter(34, nameof(TextField.EnterKey), "done");
        builder.AddComponentParameter(35, nameof(TextField.MaxLength), MaxLength);
        // Enter in the second entry sets the passcode directly.
        builder.AddComponentParameter(36, nameof(TextField.OnSubmit), EventCallback.Factory.Create(this, SetAsync));
        builder.CloseComponent();
        builder.CloseElement(); // form

        builder.AddMarkupContent(37, "\r\n        ");
        builder.OpenElement(38, "p");
        builder.AddAttribute(39, "id", NoteId);
        builder.AddAttribute(40, "class", "m-0 mt-3 text-subheadline text-label-secondary");
        // A mismatch replaces the whole note. Otherwise the minimum rule is shown with either the
        // enough mark or the Counted text.
        if (_draft.IsMismatch)
        {
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "text-danger");
            builder.AddContent(43, Messages.Passcode.Mismatch);
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(44, Messages.Passcode.Minimum);
            builder.AddContent(45, " · ");
            // Both conditions must hold for the success mark. A passcode that is long enough but
            // trivial still falls to Counted, which then shows the weak message.
            if (_draft.IsLongEnough && !_draft.IsTrivial)
            {
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "text-success");
                builder.AddContent(48, Messages.Passcode.Enough);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(49, Counted);
            }
        }
        builder.CloseElement(); // note

        builder.AddMarkupContent(50, "\r\n        ");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "mt-7 flex items-center gap-3 rounded-[16px] bg-tint/7 px-4 py-3.5");
        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "flex min-w-0 flex-1 flex-col gap-0.5");
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "text-body");
        builder.AddContent(57, Messages.Passcode.EraseAfterFailures);
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n                ");
        builder.OpenElement(59, "span");
        builder.AddAttribute(60, "class", "text-callout text-label-secondary");
        builder.AddContent(61, Messages.Passcode.EraseAfterFailuresNoteOn);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(62, "\r\n            ");
        builder.OpenComponent<Switch>(63);
        builder.AddComponentParameter(64, nameof(Switch.Label), Messages.Passcode.EraseAfterFailures);
        // The switch reads and writes `Session.ErasesAfterFailures` directly, so the choice takes
        // effect apart from the Set button and the draft.
        builder.AddComponentParameter(65, nameof(Switch.IsOn), Session.ErasesAfterFailures);
        builder.AddComponentParameter(66, nameof(Switch.IsOnChanged), EventCallback.Factory.Create<bool>(this, (bool value) => Session.ErasesAfterFailures = value));
        builder.CloseComponent();
        builder.CloseElement(); // erase row
    }

    /// <summary>The button that sets the passcode once both entries agree.</summary>
    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Button>(68);
        builder.AddComponentParameter(69, nameof(Button.Tone), ButtonTone.Primary);
        builder.AddComponentParameter(70, nameof(Button.IsWide), true);
        // Mirrors the guard in SetAsync, so the button is enabled exactly when the draft is
        // acceptable.
        builder.AddComponentParameter(71, nameof(Button.IsDisabled), !_draft.IsAcceptable);
        builder.AddComponentParameter(72, nameof(Button.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, SetAsync));
        builder.AddAttribute(73, nameof(Button.ChildContent), (RenderFragment)(content => content.AddContent(74, Messages.Passcode.Set)));
        builder.CloseComponent();
    }

    /// <summary>The full-screen offer to unlock with the device's sensor.</summary>
    private void BuildBiometricsOffer(RenderTreeBuilder builder)
    {
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "fixed inset-0 z-40 flex items-center justify-center bg-linear-135 from-chat-bg-1 via-chat-bg-3 to-chat-bg-2 px-6 font-sans text-label");
        builder.AddAttribute(77, "role", "dialog");
        builder.AddAttribute(78, "aria-modal", "true");
        builder.AddAttribute(79, "aria-labelledby", "biometrics-title");
        builder.AddAttribute(80, "data-biometrics-offer");
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "flex w-full max-w-[420px] flex-col items-center text-center");

        builder.OpenElement(83, "span");
        builder.AddAttribute(84, "class", "grid size-20 place-items-center rounded-full bg-tint/8 shadow-[inset_0_0_0_1px_var(--g-edge)]");
        builder.OpenComponent<Icon>(85);
        builder.AddComponentParameter(86, nameof(Icon.Shape), FaceShape);
        builder.AddComponentParameter(87, nameof(Icon.Class), "size-9 text-accent");
        builder.AddComponentParameter(88, nameof(Icon.Stroke), 1.75);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(89, "\r\n            ");
        builder.OpenElement(90, "h1");
        builder.AddAttribute(91, "id", "biometrics-title");
        builder.AddAttribute(92, "class", "m-0 mt-5 text-title1 font-bold");
        // The question names the device's biometry kind through BiometryName.Of.
        builder.AddContent(93, Messages.Format(Messages.Onboarding.BiometricsQuestion, BiometryName.Of(Session.Biometry)));
        builder.CloseElement();

        builder.AddMarkupContent(94, "\r\n            ");
        builder.OpenElement(95, "p");
        builder.AddAttribute(96, "class", "m-0 mt-2 text-body text-label-secondary");
        builder.AddContent(97, Messages.Onboarding.BiometricsLead);
        builder.CloseElement();

        builder.AddMarkupContent(98, "\r\n            ");
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "mt-7 flex w-full flex-col gap-3");
        // The extra note appears only for the Biometrics kind, not for the other kinds.
        if (Session.Biometry is BiometryKind.Biometrics)
        {
            builder.OpenElement(101, "p");
            builder.AddAttribute(102, "class", "m-0 flex items-center gap-2.5 rounded-[10px] bg-tint/7 px-3 py-2.5 text-left text-callout text-label-secondary");
            builder.OpenComponent<Icon>(103);
            builder.AddComponentParameter(104, nameof(Icon.Shape), InfoShape);
            builder.AddComponentParameter(105, nameof(Icon.Class), "size-4 shrink-0");
            builder.AddComponentParameter(106, nameof(Icon.Stroke), 2d);
            builder.CloseComponent();
            builder.AddMarkupContent(107, "\r\n                        ");
            builder.AddContent(108, Messages.Onboarding.BiometricsDropNote);
            builder.CloseElement();
        }
        // The failure text is shown as an alert, so it is announced when it appears.
        if (_biometricsFailure is not null)
        {
            builder.OpenElement(109, "p");
            builder.AddAttribute(110, "class", "m-0 text-callout text-warning");
            builder.AddAttribute(111, "role", "alert");
            builder.AddContent(112, _biometricsFailure);
            builder.CloseElement();
        }

        builder.OpenComponent<Button>(113);
        builder.AddComponentParameter(114, nameof(Button.Tone), ButtonTone.Primary);
        builder.AddComponentParameter(115, nameof(Button.IsWide), true);
        // Enable tries to register biometrics with the passcode still held in the draft.
        builder.AddComponentParameter(116, nameof(Button.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, UseBiometricsAsync));
        builder.AddAttribute(117, nameof(Button.ChildContent), (RenderFragment)(content => content.AddContent(118, Messages.Protection.Enable)));
        builder.CloseComponent();

        builder.AddMarkupContent(119, "\r\n                ");
        builder.OpenComponent<Button>(120);
        builder.AddComponentParameter(121, nameof(Button.IsWide), true);
        // Later skips biometrics and continues through GoOn.
        builder.AddComponentParameter(122, nameof(Button.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, GoOn));
        builder.AddAttribute(123, nameof(Button.ChildContent), (RenderFragment)(content => content.AddContent(124, Messages.Settings.Later)));
        builder.CloseComponent();

        builder.CloseElement(); // actions
        builder.CloseElement(); // panel
        builder.CloseElement(); // dialog
    }
}
