namespace Pelratix.Client.Media;

/// <summary>
/// Where a voice element is in its playback: an actual position against a
/// length, both known. Carried from the player only — the notice a host writes
/// (<c>VoiceMemoNotice</c>) and everything it parses carry neither, because a letter
/// is a notification and the archive of a word is its media on disk.
/// </summary>
public sealed record VoicePosition(TimeSpan At, TimeSpan Length, bool IsPlaying);
