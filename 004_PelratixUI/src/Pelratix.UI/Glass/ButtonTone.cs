namespace Pelratix.UI.Glass;

/// <summary>The colour treatment of a <see cref="Button"/>; <see cref="Secondary"/> unless told otherwise.</summary>
public enum ButtonTone
{
    Secondary,
    Primary,
    Danger,
    Destructive,
    Accept,
}
