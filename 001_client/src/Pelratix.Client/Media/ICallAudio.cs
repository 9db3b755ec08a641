namespace Pelratix.Client.Media;

/// <summary>
/// How the platform gives a call its place among other audio — a phone's audio session, which this
/// project does not otherwise touch. The call's playback position is promised; how the platform
/// keeps it going in the background is the platform's business, and these neither start playback
/// nor silence anything else.
/// </summary>
public interface ICallAudio
{
    /// <summary>Take the platform's audio session, ready to play and record a call over.</summary>
    void Begin();

    /// <summary>Let it go, so other audio may play again.</summary>
    void End();
}
