using System.Buffers.Binary;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Envelopes;

/// <summary>
/// Byte-backed and starting at 1, so zero names no hint kind.
/// </summary>
public enum HintKind : byte
{
	/// "I am typing."
	Typing = 1,
}
