namespace Pelratix.UI.Design;

/// <summary>The palette a <see cref="Backdrop"/> draws; <see cref="Night"/> unless told otherwise.</summary>
public enum BackdropKind
{
	/// <summary>
	/// The first member, so an unset kind draws Night.
	/// </summary>
	Night,
	NightPlain,
	Moons,
	Wine,
}
