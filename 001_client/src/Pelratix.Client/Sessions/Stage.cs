namespace Pelratix.Client.Sessions;

/// <summary>
/// Which screen the session's state belongs to. Guidance for hosts — the models it gathers do
/// not depend on it.
/// </summary>
public enum Stage
{
    /// <summary>Reading the device for anything remembered.</summary>
    Starting,

    /// <summary>Nothing remembered: choose between a new identity and joining one across devices.</summary>
    Welcome,

    /// <summary>A first account, before the lock is in place.</summary>
    Onboarding,

    /// <summary>Transferring the identity over, one side waiting on the other.</summary>
    Linking,

    /// <summary>An identity is kept sealed; nothing identity-dependent may be loaded.</summary>
    Locked,

    /// <summary>An identity is loaded and the app may start.</summary>
    Open
}

/// <summary>How an unlock attempt came out.</summary>
public enum Unlocking
{
    /// <summary>The identity is loaded. The session is Open.</summary>
    Opened,

    /// <summary>Wrong passcode. The attempt was counted, the guess budget may now be spent.</summary>
    WrongPasscode,

    /// <summary>The failure limit had run out, so local data has been erased; this device counts as never set up.</summary>
    Erased,

    /// <summary>Denied for now. Waiting out a backoff: try again after the delay, or sooner if a write capability arrived.</summary>
    Waiting,

    /// <summary>The attempt could not be completed. The lock is unchanged; try again.</summary>
    Cancelled
}
