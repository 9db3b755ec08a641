using System.Threading;

namespace Pelratix.Client.Media;

/// <summary>
/// The audio input and output the operating system offers a call — a microphone to send with, and
/// a speaker to hear from, each a device's identifier and name. Choosing one routes that
/// direction's audio of the call in progress to it; the call's pipeline stands, so the change is
/// heard straight away. A device that has gone away since it was chosen falls back to the system
/// default, which is always offered.
/// </summary>
public interface ICallDevices
{
    /// <summary>Every input and output device the operating system currently offers.</summary>
    Task<CallDevices> ListAsync(CancellationToken cancellationToken);

    /// <summary>Send the call's microphone through this device.</summary>
    Task UseMicrophoneAsync(string id, CancellationToken cancellationToken);

    /// <summary>Play the call through this device.</summary>
    Task UseSpeakerAsync(string id, CancellationToken cancellationToken);
}
