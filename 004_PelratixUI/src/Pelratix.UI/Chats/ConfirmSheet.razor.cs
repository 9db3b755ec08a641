/*
 * Parameters for a confirm sheet: the caller must set Title and Confirm, Description and Glyph are
 * optional, and OnConfirm and OnClose hand the user's choice back to the parent.
 */
using Pelratix.UI.Design;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Chats;

/// <summary>Confirm for destructive shell actions (clear chat etc.).</summary>
public partial class ConfirmSheet
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter, EditorRequired] public required string Title { get; set; }
    [Parameter] public string? Description { get; set; }
    [Parameter, EditorRequired] public required string Confirm { get; set; }
    [Parameter] public Glyph? Glyph { get; set; }
    [Parameter] public EventCallback OnConfirm { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
}
