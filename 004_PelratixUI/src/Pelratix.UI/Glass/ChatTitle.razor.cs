using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Glass;

/// <summary>The chat header, a single button: an avatar or a group of them above a pill holding the display name or chat address, a verified check, a chevron, and the live state where the chat has one. Beside the chat list the avatar and pill take their smaller form.</summary>
public class ChatTitle : ComponentBase
{
    /// <summary>The name, or a chat address shown in the monospace face.</summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    /// <summary>Whether <see cref="Title"/> is a chat address, which uses the monospace face.</summary>
    [Parameter]
    public bool IsAddress { get; set; }

    /// <summary>The account coordinates: a person's full identifier, or their own identifier in a chat address. Kept whole; <see cref="Moon"/> derives the palette.</summary>
    [Parameter]
    public string? Seed { get; set; }

    /// <summary>The member coordinates of a chat, drawn overlapping rather than as the single <see cref="Moon"/>. When non-empty it takes precedence over <see cref="Seed"/>.</summary>
    [Parameter]
    public IReadOnlyList<string>? Seeds { get; set; }

    /// <summary>Whether the chat is verified. A 14 pt check then sits beside the title.</summary>
    [Parameter]
    public bool IsVerified { get; set; }

    /// <summary>The VoiceOver name of the verified check.</summary>
    [Parameter]
    public string? VerifiedLabel { get; set; }

    /// <summary>The line beneath the title, announced as a status. Where there is none the title sits alone.</summary>
    [Parameter]
    public string? Subtitle { get; set; }

    /// <summary>Whether <see cref="Subtitle"/> is the state the chat stands on, which tints it with the accent rather than reading as a footnote.</summary>
    [Parameter]
    public bool IsSubtitleLive { get; set; }

    /// <summary>Raised when the header is pressed, to open the full chat profile.</summary>
    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "group flex cursor-pointer flex-col items-center gap-1 border-0 bg-transparent p-0 font-sans text-label outline-none beside:gap-[3px]");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, OnClick));

        // The avatar at 48 pt, and at 40 pt in the beside layout.
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "flex");
        if (Seeds is { Count: > 0 } seeds)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "flex [--ring:var(--a-chat-bg-1)] beside:hidden");
            builder.OpenComponent<MoonGroup>(8);
            builder.AddComponentParameter(9, nameof(MoonGroup.Seeds), seeds);
            builder.AddComponentParameter(10, nameof(MoonGroup.Size), 48);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n            ");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "hidden [--ring:var(--a-chat-bg-1)] beside:flex");
            builder.OpenComponent<MoonGroup>(14);
            builder.AddComponentParameter(15, nameof(MoonGroup.Seeds), seeds);
            builder.AddComponentParameter(16, nameof(MoonGroup.Size), 40);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "flex beside:hidden");
            builder.OpenComponent<Moon>(19);
            builder.AddComponentParameter(20, nameof(Moon.Seed), Seed);
            builder.AddComponentParameter(21, nameof(Moon.Size), 48);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n            ");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "hidden beside:flex");
            builder.OpenComponent<Moon>(25);
            builder.AddComponentParameter(26, nameof(Moon.Seed), Seed);
            builder.AddComponentParameter(27, nameof(Moon.Size), 40);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(28, "\r\n    ");

        // The pill with the title row and the optional subtitle.
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "glass-round flex max-w-[260px] flex-col items-center rounded-[14px] py-[5px] pr-2 pl-2.5 transition beside:rounded-[11.5px] beside:py-1 beside:pr-[7px] beside:pl-2 group-focus-visible:outline-2 group-focus-visible:outline-offset-2 group-focus-visible:outline-accent group-focus-visible:outline-solid group-active:scale-97");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "flex min-w-0 max-w-full items-center gap-[3px]");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", $"truncate text-subheadline font-semibold {(IsAddress ? "font-code" : null)}");
        builder.AddAttribute(35, "dir", "auto");
        builder.AddContent(36, Title);
        builder.CloseElement();

        if (IsVerified)
        {
            builder.OpenComponent<Icon>(37);
            builder.AddComponentParameter(38, nameof(Icon.Shape), "<path d=\"M3.85 8.62a4 4 0 0 1 4.78-4.77 4 4 0 0 1 6.74 0 4 4 0 0 1 4.78 4.78 4 4 0 0 1 0 6.74 4 4 0 0 1-4.77 4.78 4 4 0 0 1-6.75 0 4 4 0 0 1-4.78-4.77 4 4 0 0 1 0-6.76Z\" /> <path d=\"m16 9-5.5 5.5L8 12\" />");
            builder.AddComponentParameter(39, nameof(Icon.Class), "size-3.5 shrink-0 text-accent beside:size-3");
            builder.AddComponentParameter(40, nameof(Icon.Label), VerifiedLabel);
            builder.AddComponentParameter(41, nameof(Icon.Stroke), 2d);
            builder.CloseComponent();
        }

        builder.OpenComponent<Icon>(42);
        builder.AddComponentParameter(43, nameof(Icon.Shape), "<path d=\"m9 18 6-6-6-6\" />");
        builder.AddComponentParameter(44, nameof(Icon.Class), "size-2.5 shrink-0 text-label-secondary");
        builder.AddComponentParameter(45, nameof(Icon.Stroke), 2.5);
        builder.CloseComponent();
        builder.CloseElement();

        if (Subtitle is not null)
        {
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", $"max-w-full truncate text-footnote {(IsSubtitleLive ? "text-accent" : "text-label-secondary")}");
            builder.AddAttribute(48, "role", "status");
            builder.AddContent(49, Subtitle);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
