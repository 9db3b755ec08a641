using Pelratix.UI.Design;
using Moon = Pelratix.UI.Glass.Moon;
using MoonGroup = Pelratix.UI.Glass.MoonGroup;
using Pelratix.UI.Words;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;


namespace Pelratix.UI.Chats;

/* The strip that slides in over the top of the list when a letter arrives while
   the app is in sight.

   Tapping the letter opens on it, the way a notification does: off the list and
   into the chat. The letter's button carries an accessible name of its own, for
   a screen reader, and the cross puts the strip away. */
public class LetterBanner : ComponentBase, IDisposable
{
    /* The stylesheet scope the banner's own styles are written for. */
    private const string Scope = "b-mkwoy728hw";

    /* The size of the picture beside the name. */
    private const int MoonSize = 40;

    [Inject] private LetterArrivals Arrivals { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Arrivals.Changed -= OnChanged;
    }

    protected override void OnInitialized() => Arrivals.Changed += OnChanged;

    /* The arrivals raise this from the archive's task, off the dispatcher. */
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    /* The finger on the letter, not on the cross: off the list and into the chat,
       which is what a tap on a notification does. */
    private void Open(LetterNotice notice)
    {
        Arrivals.Dismiss();
        Navigation.NavigateTo(notice.Route);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Arrivals.Latest is not { } notice) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "letter-banner");
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, Scope);
        builder.SetKey(notice.Id);

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "letter-body");
        builder.AddAttribute(7, "aria-label", Messages.Format(Messages.Chats.OpenFrom, notice.Title));
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(notice)));
        builder.AddAttribute(9, Scope);

        if (notice.Seeds.Count > 1)
        {
            builder.OpenComponent<MoonGroup>(10);
            builder.AddComponentParameter(11, nameof(MoonGroup.Seeds), notice.Seeds);
            builder.AddComponentParameter(12, nameof(MoonGroup.Size), MoonSize);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Moon>(13);
            builder.AddComponentParameter(14, nameof(Moon.Seed), notice.Seeds[0]);
            builder.AddComponentParameter(15, nameof(Moon.Size), MoonSize);
            builder.CloseComponent();
        }

        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "letter-texts");
        builder.AddAttribute(18, Scope);

        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "letter-name one-line");
        builder.AddAttribute(21, Scope);
        builder.AddContent(22, notice.Title);
        builder.CloseElement();

        builder.AddMarkupContent(23, "\n");

        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "letter-text one-line");
        builder.AddAttribute(26, Scope);
        builder.AddContent(27, notice.Text);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(28, "\n");

        builder.OpenComponent<IconButton>(29);
        builder.AddComponentParameter(30, nameof(IconButton.Glyph), Glyph.X);
        builder.AddComponentParameter(31, nameof(IconButton.Label), Messages.Common.Close);
        builder.AddComponentParameter(32, nameof(IconButton.OnClick), EventCallback.Factory.Create(this, Arrivals.Dismiss));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
