using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>Chain notification — the kind of trouble a chain ran
/// into, with an optional count.</summary>
public sealed record ChainNotice(ChainTrouble Trouble, int Count = 0) : Letter;
