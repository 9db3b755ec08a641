using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.UI.Words;

namespace Pelratix.UI.Calling;

/// <summary>The call, set down — work with no markup to do with (doc/13): which words say
/// it has reached, how long it has run, how it ended, and whether a dead one is kept.</summary>
public static class CallText
{
    /// <summary>What the person on a call is told — <paramref name="now"/> is given, not read, so it is
    /// set the same whether it is painted live or once.</summary>
    public static string Progress(Call call, System.DateTimeOffset now) => call.State switch
    {
        CallState.Calling or CallState.Ringing when call.IsAnsweredAway => Messages.Calls.AnsweredAway,
        CallState.Calling => Messages.Calls.Calling,
        CallState.Ringing => Messages.Calls.Ringing,
        // While you have not answered, you are asked — not told it is being put through; and a bare
        // ring can be a video call, which you must be asked about before you answer (doc/04).
        CallState.Incoming => call.HasVideo ? Messages.Calls.IncomingVideo : Messages.Calls.Incoming,
        CallState.Accepted => Messages.Calls.Connecting,
        _ => Times.Duration(now - (call.ConnectedAt ?? now)),
    };

    /// <summary>How the talking part of it travels, once there is anything to say: directly
    /// between the two of you, or through the same relay your messages go through when neither end
    /// can reach the other. Before it is connected, only that the call is sealed.</summary>
    public static string Transport(Call call, bool isRelayed) => !call.ConnectedAt.HasValue
        ? Messages.Calls.SealedCall
        : isRelayed ? Messages.Calls.ThroughRelay : Messages.Calls.Direct;

    /// <summary>What ending was — and, if there was any talking, how long there was.</summary>
    public static string Outcome(Call call) => call.Duration <= System.TimeSpan.Zero
        ? LetterText.Ending(call.Ending)
        : LetterText.Ending(call.Ending) + " · " + Times.Duration(call.Duration);

    /// <summary>Kept in the room as a missed call when it ended — or could not be reached — without ever
    /// being answered. One you answered is just a call you ended, not a miss for anyone (doc/04);
    /// your own call is a call you made, so it is never kept as a miss.</summary>
    public static bool IsKept(Call call) =>
        call.IsOver && call.IsOffered && !call.IsOutgoing
        && call.Ending is CallEnding.Ended or CallEnding.Unreachable;

    /// <summary>Redial — but through the relay, where the same call over a straightforward line just
    /// could not get through: the widest "your path is blocked" message doc/04 names.</summary>
    public static bool CanRetryThroughRelay(Call call, bool wasRelayed) =>
        call.Ending == CallEnding.Unreachable && !wasRelayed;
}
