namespace Pelratix.Client.Media;

/// <summary>
/// Call audio that does nothing when a call begins or ends.
/// </summary>
public sealed class NoCallAudio : ICallAudio
{
    public void Begin() { }

    public void End() { }
}
