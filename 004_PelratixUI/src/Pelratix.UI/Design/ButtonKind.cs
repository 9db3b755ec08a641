namespace Pelratix.UI.Design;

/// <summary>How a <see cref="Button"/> is painted; <see cref="Primary"/> unless told otherwise.</summary>
public enum ButtonKind
{
	/// <summary>
	/// The first member, so an unset kind paints as Primary.
	/// </summary>
	Primary,
	Soft,
	Ghost,
	Danger,
	GhostDanger,
}
