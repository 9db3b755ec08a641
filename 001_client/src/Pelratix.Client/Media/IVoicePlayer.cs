using System.Threading;

namespace Pelratix.Client.Media;

/// <summary>
/// The audio output a voice message is played through, whose <i>location</i> is the operating
/// system's business, like a call's player: what it receives is the message's content, loaded into
/// memory from the conversation's protected storage for that one call so nothing decoded touches
/// the disk.
/// </summary>
public interface IVoicePlayer
{
    /// <summary>
    /// Plays this content, ending whatever was playing before; returns whether the output took it
    /// up. Expects an audio session taken through <see cref="ICallAudio"/> first.
    /// </summary>
    Task<bool> PlayAsync(byte[] content, string mediaType, CancellationToken cancellationToken);

    /// <summary>Pauses what is playing — ending it outright where the system offers no way to hold it still.</summary>
    Task PauseAsync(CancellationToken cancellationToken);

    /// <summary>Continues what was paused, from where it stopped; returns whether there is anything to continue.</summary>
    Task<bool> ResumeAsync(CancellationToken cancellationToken);

    /// <summary>Sets the rate playback goes at — the operating system carries the notes' shape along.</summary>
    Task SetRateAsync(double rate, CancellationToken cancellationToken);

    /// <summary>Where playback is now, and how long it runs; empty where nothing has played.</summary>
    Task<VoicePosition> PositionAsync(CancellationToken cancellationToken);
}
