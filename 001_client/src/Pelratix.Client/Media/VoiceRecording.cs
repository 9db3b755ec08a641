namespace Pelratix.Client.Media;

/// <summary>
/// A voice message's recording: the audio itself, its media type, and how long it
/// lasts.
/// </summary>
public sealed record VoiceRecording(byte[] Content, string MediaType, TimeSpan Duration);
