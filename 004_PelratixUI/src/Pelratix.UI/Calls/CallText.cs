namespace Pelratix.UI.Calls;

using System.Linq;
using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.UI.Words;

/// <summary>
/// What a call card says — its lines for progress, route and outcome. Kept apart from Blazor and
/// the calls state so all of it stays testable as plain C#.
/// </summary>
public static class CallText
{
    /// <summary>
    /// What an unfinished call is, in words of its own; once connected, how long it has run.
    /// </summary>
    public static string Progress(Call call, DateTimeOffset now) => call.State switch
    {
        CallState.Dialing when call.IsAnsweredAway => Messages.Calls.AnsweredAway,
        CallState.Dialing => Messages.Calls.Calling,
        CallState.Alerting when call.IsAnsweredAway => Messages.Calls.AnsweredAway,
        CallState.Alerting => Messages.Calls.Ringing,
        CallState.Connecting => Messages.Calls.Connecting,
        CallState.Ringing => call.HasVideo ? Messages.Calls.IncomingVideo : Messages.Calls.Incoming,
        _ => Times.Duration(now - (call.ConnectedAt ?? now)),
    };

    /// <summary>
    /// Whether the call got through, and how — straight, or through the relay.
    /// </summary>
    public static string Transport(Call call, bool isRelayed) =>
        call.ConnectedAt is null ? Messages.Calls.SealedCall
            : isRelayed ? Messages.Calls.ThroughRelay : Messages.Calls.Direct;

    /// <summary>
    /// How an ended call turned out — its ending, followed by its length when it ran at all.
    /// </summary>
    public static string Outcome(Call call)
    {
        // The ending's word leads in both forms, so it is worked out once.
        string ending = LetterText.Ending(call.Ending);
        // A call with a zero or negative Duration reads as its ending alone, never with a length
        // of nothing after the dot.
        return call.Duration > TimeSpan.Zero ? $"{ending} · {Times.Duration(call.Duration)}" : ending;
    }

    /// <summary>
    /// Whether an ended, offered, incoming call is one to keep in the thread — one that ended as
    /// missed, declined, or never connected.
    /// </summary>
    public static bool IsKept(Call call) =>
        call.IsOver && call.IsOffered && !call.IsOutgoing && call.Ending is CallEnding.Missed or CallEnding.Declined or CallEnding.Failed;

    /// <summary>
    /// Whether a call that never connected can be tried again through the relay — only when it was
    /// not relayed already.
    /// </summary>
    public static bool CanRetryThroughRelay(Call call, bool wasRelayed) =>
        call.Ending is CallEnding.Failed && !wasRelayed;
}
