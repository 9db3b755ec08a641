namespace Pelratix.Core.Ports;

/// <summary>
/// What a key is for.
/// </summary>
public enum KeyUse
{
    /// <summary>Signing.</summary>
    Signing = 0,
    /// <summary>Key agreement.</summary>
    Agreement = 1,
}
