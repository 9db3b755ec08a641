namespace Pelratix.Client.Locking;

/// <summary>
/// The words an operating system asks in — what asking to use a saved passcode is
/// <em>for</em>, so the prompt says why anything is being asked of the person.
/// </summary>
public sealed record PromptText(string Reason, string Cancel);
