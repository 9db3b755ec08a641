namespace Pelratix.Client.Media;

/// <summary>
/// Telling the theme's facilities about a call so far as the operating system notices one — a call
/// screen on a phone, which can caller-ID a call the way no programme could, and so rings through
/// where an alert would not; nothing on the console hosts, which know each other is there in the
/// first place.
/// </summary>
/// <remarks>
/// The caller is already ringing and being heard when this is asked, and already banked before it
/// answers: an implementation that fails or is cancelled simply leaves the call as it is, with no
/// screen at all. One for the whole program, since one phone can be in one call.
/// </remarks>
public interface ISystemCalls
{
    /// <summary>The call read its screen's choice.</summary>
    event Action<SystemCallChoice>? Chosen;

    /// <summary>The call has reached the callee, before it is taken up — the operating system's own ringing.</summary>
    void Reached();

    /// <summary>The call has ended, by either side or by a failure — the screen lets go, to reconnect any audio it dropped.</summary>
    void End();
}
