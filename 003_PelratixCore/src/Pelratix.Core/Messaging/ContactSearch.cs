using Pelratix.Core.Conversations;

namespace Pelratix.Core.Messaging;

/// <summary>Whether a contact mailbox was there to search, and who was there.</summary>
public sealed record ContactSearch(ContactSearchOutcome Outcome, Contact? Contact);
