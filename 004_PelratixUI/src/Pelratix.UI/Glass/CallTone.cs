namespace Pelratix.UI.Glass;

/// <summary>The fill of a <see cref="CallControl"/>.</summary>
public enum CallTone
{
    Default,
    Plain,
    Active,
    On,
    Danger,
    Accept,
}
