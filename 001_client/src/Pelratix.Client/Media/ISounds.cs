namespace Pelratix.Client.Media;

/// <summary>Which sound, which is everything the caller says — the player decides where each file lives.</summary>
public enum Sound { Ringtone, Ringback, Connected, Ended, Received, Sent }

/// <summary>
/// The sounds of a call, played by the platform rather than the call modules — those open a
/// microphone and a speaker, not a player — and a call throws any handling of them away.
/// </summary>
/// <remarks>
/// One player for the whole program plays one at a time: the ringback must end before the tone of
/// something replying to it begins, or the caller hears every line at once.
/// </remarks>
public interface ISounds
{
    /// <summary>Play a sound's file once, from where the reader left it.</summary>
    void Play(Sound sound);

    /// <summary>Play a sound's file again until it is hushed, from the beginning each time round.</summary>
    void Ring(Sound sound);

    /// <summary>Stop what is playing.</summary>
    void Hush();
}
