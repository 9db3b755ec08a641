using Pelratix.Protocol;

namespace Pelratix.Client.Media;

/// <summary>
/// The media engine for a one-to-one call - the sound, and the video once an end asks
/// for it - whose offers, answers and candidates are handed to the caller to pass on
/// rather than sent to the other end directly.
/// </summary>
public interface ICallConnection
{
    /// <summary>Called when the engine has a local ICE candidate to relay to the other end.</summary>
    event Func<string, Task>? Candidate;

    /// <summary>
    /// Called when the connection's state changes, with the new state's name.
    /// </summary>
    event Func<string, Task>? StateChanged;

    /// <summary>
    /// Called when the engine has measured the local microphone's level.
    /// </summary>
    event Action<double>? LevelChanged;

    /// <summary>
    /// Called when the other end's video starts or stops.
    /// </summary>
    event Action<bool>? PeerVideoChanged;

    /// <summary>
    /// Whether the engine can add the camera to a call that began with sound only.
    /// </summary>
    public bool AddsVideo => false;

    /// <summary>
    /// Opens the engine with <paramref name="servers"/>, only through a relay when
    /// <paramref name="isRelayOnly"/>, and with the camera when
    /// <paramref name="hasVideo"/>.
    /// </summary>
    /// <returns>Whether the engine's connection could be created.</returns>
    Task<bool> OpenAsync(IReadOnlyList<IceServer> servers, bool isRelayOnly, bool hasVideo, CancellationToken cancellationToken);

    /// <summary>
    /// Creates the connection's offer, starting local media and gathering candidates.
    /// </summary>
    Task<string> OfferAsync(CancellationToken cancellationToken);

    /// <summary>Applies the other end's offer and returns this end's answer, starting local media.</summary>
    Task<string> AnswerAsync(string offer, CancellationToken cancellationToken);

    /// <summary>Applies the other end's answer to this end's offer.</summary>
    Task AcceptAsync(string answer, CancellationToken cancellationToken);

    /// <summary>Applies one ICE candidate from the other end.</summary>
    Task AddCandidateAsync(string candidate, CancellationToken cancellationToken);

    /// <summary>Mutes or unmutes the microphone.</summary>
    Task MuteAsync(bool isMuted, CancellationToken cancellationToken);

    /// <summary>Shows or hides the camera.</summary>
    Task ShowCameraAsync(bool isOn, CancellationToken cancellationToken);

    /// <summary>
    /// Switches between the front and back camera.
    /// </summary>
    Task FlipAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Adds the camera to a call that began with sound only; an engine that cannot
    /// answers false.
    /// </summary>
    /// <returns>Whether the change was negotiated.</returns>
    public Task<bool> AddCameraAsync(CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary>
    /// Gives the engine the surface it renders on.
    /// </summary>
    Task AttachAsync(CancellationToken cancellationToken);

    /// <summary>Closes the media.</summary>
    Task CloseAsync(CancellationToken cancellationToken);
}
