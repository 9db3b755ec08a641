using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Calls;

/// <summary>The call-ended screen — ended (or failed), shown before the call dismisses.</summary>
public partial class CallEnded
{
    /// <summary>Contact name, shown below their moon.</summary>
    [Parameter, EditorRequired] public required string Title { get; set; }

    /// <summary>
    /// The contact's moon seed — a single moon up top. When <see cref="Seeds"/> is also
    /// supplied, it wins: a multi-device contact shows ONE moon per route there instead.
    /// </summary>
    [Parameter] public string? Seed { get; set; }

    /// <summary>
    /// Every route's moon seed — a <see cref="Glass.MoonGroup"/> cluster, one
    /// moon per route the caller holds for this contact.
    /// </summary>
    [Parameter] public IReadOnlyList<string>? Seeds { get; set; }

    /// <summary>
    /// Why the call closed — shown under the name when the call did not fail.
    /// </summary>
    [Parameter] public string? Outcome { get; set; }

    /// <summary>True when the call failed before it connected — shows the "failed" label
    /// in place of <see cref="Outcome"/>, plus the relay lead line when a relay retry is offered.</summary>
    [Parameter] public bool IsFailed { get; set; }

    /// <summary>Show the retry-through-relay action in place of "call again" when the current route could not land.</summary>
    [Parameter] public bool CanRetryThroughRelay { get; set; }

    /// <summary>Tap "call again" — the parent redials the contact from here.</summary>
    [Parameter] public EventCallback OnCallAgain { get; set; }

    /// <summary>Retry this contact through the Relay route.</summary>
    [Parameter] public EventCallback OnRetryThroughRelay { get; set; }

    /// <summary>Open a chat to write — always offered on the ended screen.</summary>
    [Parameter] public EventCallback OnWrite { get; set; }

    /// <summary>Record and send a voice message; suppressed when no handler is wired.</summary>
    [Parameter] public EventCallback OnVoice { get; set; }

    /// <summary>Dismiss the screen; suppressed when no handler is wired.</summary>
    [Parameter] public EventCallback OnClose { get; set; }
}
