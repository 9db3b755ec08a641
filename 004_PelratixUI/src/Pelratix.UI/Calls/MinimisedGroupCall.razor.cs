/*
 * Renders a minimised group call as a hidden container with one autoplaying video element per
 * joined participant, each with an id built from "mesh-" and the participant's Symbols. It
 * re-renders on Media.Changed and, after a render, calls Media.AttachAsync only when the call id,
 * state, joined count, camera or open flag has changed.
 */
using Pelratix.Client.Media;
using Pelratix.Core.Telephony;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Calls;

/// <summary>
/// A group call kept minimised. There is nothing of it to see: the page keeps one hidden
/// element per participant for the mesh to route each picture and sound into.
/// </summary>
public class MinimisedGroupCall : ComponentBase, IDisposable
{
    private const string Scope = "b-ayb7tl1vhw";

    private string? _attached;

    [Parameter, EditorRequired]
    public required GroupCall Call { get; set; }

    [Inject] private GroupMedia Media { get; set; } = null!;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Media.Changed -= OnChanged;
    }

    protected override void OnInitialized() => Media.Changed += OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hidden-media");
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddAttribute(3, Scope);
        foreach (var participant in Call.Joined)
        {
            builder.OpenElement(4, "video");
            builder.AddAttribute(5, "id", "mesh-" + participant.Symbols);
            builder.AddAttribute(6, "autoplay");
            builder.AddAttribute(7, "playsinline");
            builder.AddAttribute(8, Scope);
            // Keying by participant lets Blazor keep each participant's element when others join
            // or leave, instead of reusing it for someone else.
            builder.SetKey(participant);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // A third participant joining changes the count part from 2 to 3, so the next render
        // attaches again.
        var state = $"{Call.Id}:{Call.State}:{Call.Joined.Count}:{Media.IsCameraOn}:{Media.IsOpen}";
        if (state == _attached)
            return Task.CompletedTask;

        _attached = state;
        return Media.AttachAsync();
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);
}
