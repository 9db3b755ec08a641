namespace Pelratix.UI.Calls;

/// <summary>How a call is on screen.</summary>
public enum CallShown
{
    None,
    Full,
    Banner,
    Minimised,
}
