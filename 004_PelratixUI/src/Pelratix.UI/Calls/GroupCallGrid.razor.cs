using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Calls;

/// <summary>
/// A group call on the call stage: a header over member tiles in a
/// two-column grid and the control rail. Three tiles keep a 2+1
/// triangle, the third centred on its own row.
/// </summary>
public partial class GroupCallGrid
{
    [Parameter, EditorRequired] public required string Title { get; set; }
    [Parameter, EditorRequired] public required string Transport { get; set; }
    [Parameter, EditorRequired] public required string Status { get; set; }
    [Parameter, EditorRequired] public required IReadOnlyList<Tile> Tiles { get; set; }
    /// <summary>A video call: a tile with a picture shows its video in
    /// place of the moon, the name on a dark pill over it.</summary>
    [Parameter] public bool IsVideo { get; set; }
    /// <summary>Your microphone is muted; the control then shows the
    /// crossed microphone on the on tone.</summary>
    [Parameter] public bool IsMuted { get; set; }
    /// <summary>Video only: your camera is on.</summary>
    [Parameter] public bool IsCameraOn { get; set; }
    [Parameter] public bool HasCamera { get; set; }
    [Parameter] public EventCallback OnMinimise { get; set; }
    [Parameter] public EventCallback OnMute { get; set; }
    [Parameter] public EventCallback OnCamera { get; set; }
    [Parameter] public EventCallback OnEnd { get; set; }

    static string TileClasses(Tile? tile) =>
        tile is null ? "border border-white/10 bg-white/8" :
        tile.IsSpeaking ? "border-[2.2px] border-accent bg-accent/25" :
        tile.IsSelf ? "border border-white/10 bg-white/4" :
        "border border-white/10 bg-white/8";

    public sealed record Tile(string Id, string Seed, string Name,
        bool IsAddress, bool IsSelf, bool IsSpeaking, bool IsMuted = false,
        bool HasPicture = false);
}
