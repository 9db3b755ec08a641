using System.Threading;

namespace Pelratix.Client.Media;

/// <summary>
/// Recording a voice message from the microphone, in the audio a message carries — whether the
/// session was taken is the operating system's business and otherwise not this project's: a
/// consumer takes one (<see cref="ICallAudio"/>) before the first recording, so the input exists
/// to record from, and gives it back once nothing of the sort is wanted any more.
/// </summary>
public interface IVoiceRecorder
{
    /// <summary>
    /// Starts recording, granted the microphone first; returns whether the recording began.
    /// Recording already underway answers as though it began again and keeps going.
    /// </summary>
    Task<bool> StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Finishes the recording and yields what it captured — its duration and its notes already
    /// counted — or nothing where there is none to yield.
    /// </summary>
    Task<VoiceRecording?> StopAsync(CancellationToken cancellationToken);

    /// <summary>Abandons a recording, releasing what it captured; idle recorders treat it as nothing.</summary>
    Task CancelAsync(CancellationToken cancellationToken);
}
