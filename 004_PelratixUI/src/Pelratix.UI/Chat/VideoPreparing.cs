namespace Pelratix.UI.Chat;

/// <summary>
/// What the pending card shows while its video is being read and packed: a still of the clip,
/// the length found, and how far the preparation has got.
/// </summary>
public record struct VideoPreparing(string? Poster, TimeSpan Length, int Percent);
