namespace Pelratix.Core.Envelopes;

/// How a remote envelope fits into the chain behind the previous state, which
/// is decided after the signature check, as that is what <i>vouches for</i> the
/// number.
public enum ChainVerdict
{
	/// The head's successor.
	InOrder,

	/// Ahead of the head: the earlier ones are not here — and may never come.
	AfterGap,

	/// Behind the head — stored, not shown: a late row lands where it belongs,
	/// between newer ones, so showing it would mean moving it.
	Late,

	/// Already known.
	Duplicate,

	/// The signing key has two envelopes at this place.
	Forked,

	/// <summary>
	/// Members take numbers in declaration order, so inserting or reordering one renumbers those
	/// after it wherever verdicts are kept as integers.
	/// </summary>
	Expired,
	Withdrawn,

	/// Behind the head at a place the chain cannot hold it.
	OutOfOrder,

	/// Claims a place the chain has already moved past, with another history.
	Rewound,
}
