using Pelratix.UI.Design;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelratix.UI.Chat;

/// <summary>
/// The open menu over the composer's paperclip, with three rows: photo or video, take a photo, choose a file. Each row is a label around a
/// hidden <see cref="InputFile" />, so pressing the row opens the picker. Opening, focus and closing are <see cref="Menu" />'s.
/// </summary>
public class AttachMenu : ComponentBase
{
    /// <summary>Ten files, the most one pick hands over.</summary>
    public const int MaxFiles = 10;

    // The row of the menu. The inputs inside the rows carry tabindex="-1", so they stay out of the tab order.
    private const string Item = "flex h-7 w-full shrink-0 cursor-pointer items-center gap-2 rounded-menu-item px-2.5 text-left text-body " +
        "text-label outline-none focus:bg-tint/12 phone:h-10 phone:px-1.5";

    private Menu _menu = null!;

    /// <summary>
    /// Every chosen file, first to last, at most <see cref="MaxFiles" />.
    /// </summary>
    [Parameter]
    public EventCallback<IReadOnlyList<IBrowserFile>> OnPick { get; set; }

    /// <summary>The chosen files, at most <see cref="MaxFiles" />. The files are asked for with the count the browser gave, so the offer is
    /// never larger than allowed.</summary>
    public static IReadOnlyList<IBrowserFile> Picked(InputFileChangeEventArgs change) => [.. change.GetMultipleFiles(Math.Max(change.FileCount, 1)).Take(MaxFiles)];

    /// <summary>Open from the attach button's bounds.</summary>
    public Task OpenAsync(MenuOpening opening) => _menu?.OpenAsync(opening.Anchor, opening.IsByKeyboard) ?? Task.CompletedTask;

    private Task PickAsync(InputFileChangeEventArgs change) => OnPick.InvokeAsync(Picked(change));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Menu>(0);
        builder.AddComponentParameter(1, "Label", Messages.Dialogue.Attach);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(rows =>
        {
            rows.OpenElement(3, "label");
            rows.AddAttribute(4, "role", "menuitem");
            rows.AddAttribute(5, "tabindex", "-1");
            rows.AddAttribute(6, "class", Item);
            rows.OpenComponent<Icon>(7);
            rows.AddComponentParameter(8, "Shape", "<rect width=\"18\" height=\"18\" x=\"3\" y=\"3\" rx=\"2\" ry=\"2\" /> <circle cx=\"9\" cy=\"9\" r=\"2\" /> <path d=\"m21 15-3.086-3.086a2 2 0 0 0-2.828 0L6 21\" />");
            rows.AddComponentParameter(9, "Class", "size-4 shrink-0 phone:mx-1 phone:size-5");
            rows.CloseComponent();
            rows.OpenElement(10, "span");
            rows.AddAttribute(11, "class", "min-w-0 flex-1 truncate");
            rows.AddContent(12, Messages.Dialogue.PhotoOrVideo);
            rows.CloseElement();
            rows.OpenComponent<InputFile>(13);
            rows.AddComponentParameter(14, "class", "sr-only");
            rows.AddComponentParameter(15, "accept", "image/*,video/*");
            rows.AddComponentParameter(16, "multiple", true);
            rows.AddComponentParameter(17, "tabindex", "-1");
            rows.AddComponentParameter(18, "data-attach", true);
            rows.AddComponentParameter(19, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, PickAsync));
            rows.CloseComponent();
            rows.CloseElement();

            rows.OpenElement(20, "label");
            rows.AddAttribute(21, "role", "menuitem");
            rows.AddAttribute(22, "tabindex", "-1");
            rows.AddAttribute(23, "class", Item);
            rows.OpenComponent<Icon>(24);
            rows.AddComponentParameter(25, "Shape", "<path d=\"M13.997 4a2 2 0 0 1 1.76 1.05l.486.9A2 2 0 0 0 18.003 7H20a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V9a2 2 0 0 1 2-2h1.997a2 2 0 0 0 1.759-1.048l.489-.904A2 2 0 0 1 10.004 4z\" /> <circle cx=\"12\" cy=\"13\" r=\"3\" />");
            rows.AddComponentParameter(26, "Class", "size-4 shrink-0 phone:mx-1 phone:size-5");
            rows.CloseComponent();
            rows.OpenElement(27, "span");
            rows.AddAttribute(28, "class", "min-w-0 flex-1 truncate");
            rows.AddContent(29, Messages.Dialogue.TakePhoto);
            rows.CloseElement();
            rows.OpenComponent<InputFile>(30);
            rows.AddComponentParameter(31, "class", "sr-only");
            rows.AddComponentParameter(32, "accept", "image/*");
            rows.AddComponentParameter(33, "capture", "environment");
            rows.AddComponentParameter(34, "tabindex", "-1");
            rows.AddComponentParameter(35, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, PickAsync));
            rows.CloseComponent();
            rows.CloseElement();

            rows.OpenElement(36, "label");
            rows.AddAttribute(37, "role", "menuitem");
            rows.AddAttribute(38, "tabindex", "-1");
            rows.AddAttribute(39, "class", Item);
            rows.OpenComponent<Icon>(40);
            rows.AddComponentParameter(41, "Shape", "<path d=\"M6 22a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h8a2.4 2.4 0 0 1 1.704.706l3.588 3.588A2.4 2.4 0 0 1 20 8v12a2 2 0 0 1-2 2z\" /> <path d=\"M14 2v5a1 1 0 0 0 1 1h5\" />");
            rows.AddComponentParameter(42, "Class", "size-4 shrink-0 phone:mx-1 phone:size-5");
            rows.CloseComponent();
            rows.OpenElement(43, "span");
            rows.AddAttribute(44, "class", "min-w-0 flex-1 truncate");
            rows.AddContent(45, Messages.Dialogue.ChooseFile);
            rows.CloseElement();
            rows.OpenComponent<InputFile>(46);
            rows.AddComponentParameter(47, "class", "sr-only");
            rows.AddComponentParameter(48, "multiple", true);
            rows.AddComponentParameter(49, "tabindex", "-1");
            rows.AddComponentParameter(50, "data-attach", true);
            rows.AddComponentParameter(51, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, PickAsync));
            rows.CloseComponent();
            rows.CloseElement();
        }));
        builder.AddComponentReferenceCapture(52, menu => _menu = (Menu)menu);
        builder.CloseComponent();
    }
}
