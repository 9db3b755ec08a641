namespace Pelratix.Client.Media;

/// <summary>
/// How to prod someone at the other end of a call without sounding anything — sent always, but
/// only honoured where the reader has asked for a nudge to reach their hand as well as their ear.
/// </summary>
public enum Haptic { Selection, Light, Medium, Success, Warning, Error }

/// <summary>The motor for those prods; on the console host it goes nowhere.</summary>
public interface IHaptics
{
    /// <summary>
    /// Returns nothing, so a caller cannot tell whether the prod was felt.
    /// </summary>
    void Play(Haptic haptic);
}
