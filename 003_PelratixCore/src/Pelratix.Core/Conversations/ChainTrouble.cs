namespace Pelratix.Core.Conversations;

/// What separates what a peer has said from what this end has when it is
/// checked: the same gap <see cref="Pelratix.Core.Envelopes.ChainVerdict" /> says
/// about a word.
public enum ChainTrouble
{
	Forked,
	Missing,
}
