using System.Collections.Generic;

namespace Pelratix.Client.Media;

// The audio devices the user can choose between.
public sealed record CallDevices(
    IReadOnlyList<AudioDevice> Microphones,
    IReadOnlyList<AudioDevice> Speakers,
    string? Microphone,
    string? Speaker)
{
    /// <summary>
    /// One shared instance with empty lists and nothing selected, so HasChoice is false.
    /// </summary>
    public static CallDevices None { get; } = new([], [], null, null);

    // The picker only matters when there is something to pick between.
    public bool HasChoice => Microphones.Count > 1 || Speakers.Count > 1;
}
