using System.Collections.Generic;
using System.Threading;
using Pelratix.Protocol;

namespace Pelratix.Client.Media;

/// <summary>
/// A group call's media among its several participants — one peer connection to each of them,
/// since there is no server for a group call, and the signals among three or more people grow
/// with the square of their number. This is that mesh as one connection of audio and, where the
/// call carries video, the participants' video together, generic over the platform that runs the
/// call so the room keeps to Core's grammar. Every event names the participant its media came
/// from, by that participant's link on this device — the same name the control channel uses.
/// </summary>
public interface IGroupConnection
{
    /// <summary>A candidate on the link to this participant, ready to trickle to them through the relay.</summary>
    event Func<string, string, Task>? Candidate;

    /// <summary>The state of the link to this participant changed — a host presents its call by it.</summary>
    event Func<string, string, Task>? StateChanged;

    /// <summary>An audio level from the participant, in [0, 1], to drive a speaking indicator.</summary>
    event Action<string, double>? LevelChanged;

    /// <summary>
    /// Open the connection with transports the relay vouched for, and begin capturing the microphone.
    /// When <paramref name="hasVideo"/>, capture the camera too.
    /// </summary>
    Task<bool> OpenAsync(IReadOnlyList<IceServer> servers, bool isRelayOnly, bool hasVideo, CancellationToken cancellationToken);

    /// <summary>
    /// Open the link to this participant and make its offer — returning it, with the local account
    /// set — when this device is to initiate, or nothing. Later candidates for the link follow on
    /// <see cref="Candidate"/>.
    /// </summary>
    Task<string?> LinkAsync(string participant, bool initiates, CancellationToken cancellationToken);

    /// <summary>
    /// Open the link to this participant answering their peer's offer, returning the answer with
    /// the local account set, or nothing if it could not be taken in.
    /// </summary>
    Task<string?> AnswerAsync(string participant, string offer, CancellationToken cancellationToken);

    /// <summary>Accept this participant's answer to the offer made for their link.</summary>
    Task AcceptAsync(string participant, string answer, CancellationToken cancellationToken);

    /// <summary>A candidate received from this participant's peer to add to their link.</summary>
    Task AddCandidateAsync(string participant, string candidate, CancellationToken cancellationToken);

    /// <summary>Close the link to one participant who has left, leaving the others speaking.</summary>
    Task UnlinkAsync(string participant, CancellationToken cancellationToken);

    /// <summary>Stop sending the microphone to everyone, or at once resume — it stays with every link.</summary>
    Task MuteAsync(bool isMuted, CancellationToken cancellationToken);

    /// <summary>Stop sending the camera, or at once resume — it stays with every link.</summary>
    Task ShowCameraAsync(bool isOn, CancellationToken cancellationToken);

    /// <summary>
    /// A participant joins the room with their microphone attached, so they hear and are heard —
    /// and, where the call has one, their camera.
    /// </summary>
    Task AttachAsync(CancellationToken cancellationToken);

    /// <summary>Release the microphone, the camera and the link, at the end of the room's work.</summary>
    Task CloseAsync(CancellationToken cancellationToken);
}
