using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Chat;

/// <summary>
/// What a member sees when the file they picked is bigger than the protocol will carry — named,
/// with its size, and what the limit is, so the reason is not hidden.
/// </summary>
public class TooLargeSheet : ComponentBase
{
    /// <summary>What is shown of the name — the extension is what the reader needs to know what it is.</summary>
    private const int LongestName = 32;

    /// <summary>The largest file that can be sent.</summary>
    private const long Largest = 16 * 1024 * 1024;

    [Parameter] public IBrowserFile? File { get; set; }
    [Parameter] public EventCallback<IBrowserFile> OnPick { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// The sheet is open exactly while a file is set. Clearing File closes it.
    /// </summary>
    private bool IsOpen => File is not null;

    private string? Lead => File is { } file
        ? Messages.Format(Messages.Dialogue.TooLargeLead,
            new object[] { Shortened(file.Name), SizeOver(file.Size), Design.FileCard.Size(Largest) })
        : null;

    /// <summary>
    /// The size as the card writes it — unless that rounds to the limit's own figure, where one
    /// decimal shows that it is over.
    /// </summary>
    public static string SizeOver(long bytes)
    {
        var size = Design.FileCard.Size(bytes);
        if (size != Design.FileCard.Size(Largest)) return size;
        // This divides by 1,048,576. For example, 17,000,000 bytes gives "16.2 MB".
        return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>The name cut down to <see cref="LongestName"/>, keeping its extension.</summary>
    public static string Shortened(string name)
    {
        // Names of 32 characters or fewer pass unchanged.
        if (name.Length <= LongestName) return name;
        var extension = Path.GetExtension(name);
        // The extension includes its dot. A 40-character name ending ".pdf" keeps 27 characters,
        // so 27 + "…" + 4 = 32. At least 4 characters are always kept, so an extension longer than
        // 27 characters yields more than 32.
        var kept = Math.Max(4, LongestName - extension.Length - 1);
        return name[..kept] + "…" + extension;
    }

    /// <summary>
    /// The new file goes straight to the parent. This sheet does not check its size.
    /// </summary>
    private Task PickAsync(InputFileChangeEventArgs change) => OnPick.InvokeAsync(change.File);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Glass.Dialog>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", Messages.Dialogue.TooLargeTitle);
        builder.AddComponentParameter(3, "Message", Lead);
        builder.AddComponentParameter(4, "OnClose", OnClose);
        builder.AddComponentParameter(5, "Buttons", (RenderFragment)(buttons =>
        {
            buttons.OpenElement(6, "div");
            // On phones the column is reversed, so the pick button stands above Cancel.
            buttons.AddAttribute(7, "class", "contents phone:flex phone:w-full phone:flex-col-reverse phone:gap-2 phone:*:w-full");

            buttons.OpenComponent<Glass.Button>(8);
            buttons.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            buttons.AddComponentParameter(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, Messages.Common.Cancel)));
            buttons.CloseComponent();

            // The label wraps a visually hidden InputFile, so clicking the styled label opens the
            // picker. The focus-within outline shows keyboard focus that lands on the hidden
            // input.
            buttons.OpenElement(12, "label");
            buttons.AddAttribute(13, "class", "focus-within:outline-2 focus-within:outline-offset-2 focus-within:outline-solid focus-within:outline-accent inline-flex h-8 min-w-24 cursor-pointer items-center justify-center rounded-button bg-accent px-6 font-sans text-body font-semibold text-on-accent transition hover:bg-accent-hover active:bg-accent-press active:scale-97 phone:h-10 phone:rounded-[10px] phone:press-tint");
            buttons.AddContent(14, Messages.Dialogue.PickAnother);
            buttons.OpenComponent<InputFile>(15);
            buttons.AddComponentParameter(16, "class", "sr-only");
            buttons.AddComponentParameter(17, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, PickAsync));
            buttons.CloseComponent();
            buttons.CloseElement();

            buttons.CloseElement();
        }));
        builder.CloseComponent();
    }
}
