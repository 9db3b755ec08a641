namespace Pelratix.Core.Envelopes;

/// Why an envelope was refused as a whole.
public enum EnvelopeRefusal
{
	/// <summary>
	/// Malformed is zero, so an unset refusal reads as Malformed.
	/// </summary>
	Malformed,
	UnsupportedVersion,
	NotForMe,
	WrongSender,
	Forged,
	UnknownDevice,
	UnknownSession,
	Undecryptable,
}
