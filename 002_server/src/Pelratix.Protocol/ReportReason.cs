namespace Pelratix.Protocol;

/// <summary>
/// Why the user is reporting someone, picked in the client.
/// </summary>
public enum ReportReason
{
    Spam,
    Abuse,
    Sexual,
    Violence,
    /// <summary>
    /// Other takes the highest implicit number; adding reasons before it changes it.
    /// </summary>
    Other,
}
