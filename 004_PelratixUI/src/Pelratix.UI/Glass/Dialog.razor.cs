using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Glass;

/// <summary>A modal panel over its scrim, which dismisses on Escape. The message, when given, is named for VoiceOver as the dialog's description. On the phone it takes the form <see cref="Phone"/> gives it.</summary>
public class Dialog : ComponentBase, IAsyncDisposable
{
    private readonly string _titleId = $"dialog-{Guid.NewGuid():N}";
    private readonly string _messageId = $"dialog-{Guid.NewGuid():N}";
    private ElementReference _dialog;
    private IJSObjectReference? _module;
    private DotNetObjectReference<Dialog>? _owner;
    private bool _isShown;

    /// <summary>The dialog title.</summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    /// <summary>Whether the dialog is open.</summary>
    [Parameter]
    public bool IsOpen { get; set; }

    /// <summary>The subtitle beneath the title.</summary>
    [Parameter]
    public string? Message { get; set; }

    /// <summary>The dialog content.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>The buttons.</summary>
    [Parameter]
    public RenderFragment? Buttons { get; set; }

    /// <summary>The VoiceOver name of the close button, which also dismisses the dialog. When absent the dialog has no close button.</summary>
    [Parameter]
    public string? CloseLabel { get; set; }

    /// <summary>The content placed at the trailing edge of the <see cref="CloseLabel"/> header, where a confirming action sits.</summary>
    [Parameter]
    public RenderFragment? Action { get; set; }

    /// <summary>The wider panel of 440 pt, for content that needs the room, instead of the narrow <c>400</c>.</summary>
    [Parameter]
    public bool IsWide { get; set; }

    /// <summary>Whether the dialog is a bottom sheet on the phone, with a drag handle.</summary>
    [Parameter]
    public bool IsSheet { get; set; }

    /// <summary>Whether the dialog fills the window as a full-screen page on the phone.</summary>
    [Parameter]
    public bool IsPage { get; set; }

    /// <summary>An explicit appearance (<c>light</c> or <c>dark</c>). Absent, the surface follows the window's, as the context menu does.</summary>
    [Parameter]
    public string? Theme { get; set; }

    /// <summary>Whether the title is shown only to VoiceOver, for pages whose content already shows it.</summary>
    [Parameter]
    public bool IsTitleHidden { get; set; }

    /// <summary>The VoiceOver name of the back button the header carries instead of the dismissing close button. Absent, the header carries the close button.</summary>
    [Parameter]
    public string? BackLabel { get; set; }

    /// <summary>Raised when the back button is pressed, to retreat to the page that opened the sheet.</summary>
    [Parameter]
    public EventCallback OnBack { get; set; }

    /// <summary>Whether the dialog is an alert that blocks the window it covers, announced as an alert dialog.</summary>
    [Parameter]
    public bool IsBlocking { get; set; }

    /// <summary>Raised when the dialog closes, by the close button or Escape.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    [Inject]
    private IJSRuntime Script { get; set; } = default!;

    /// <summary>The panel's gap and padding, looser where a close button and its header row sit.</summary>
    private string Spacing => CloseLabel is null ? "gap-2 px-6 pt-6 pb-5" : "gap-3 px-6 pt-5 pb-6";

    /// <summary>The phone form. A page takes the whole window, clear of the safe areas; a sheet rises from the bottom; any other dialog keeps its panel with phone spacing.</summary>
    private string Phone => IsPage ? "phone:m-0 phone:h-dvh phone:max-h-none phone:w-dvw phone:max-w-none phone:rounded-none phone:bg-linear-135 phone:from-chat-bg-1 phone:via-chat-bg-3 phone:to-chat-bg-2 phone:px-4 phone:pt-[calc(12px+var(--safe-top,0px))] phone:pb-[calc(16px+var(--safe-bottom,0px))] phone:shadow-none"
        : IsSheet ? "phone:mx-0 phone:mt-auto phone:mb-0 phone:w-full phone:max-w-none phone:rounded-t-[28px] phone:rounded-b-none phone:gap-[15px] phone:px-5 phone:pt-[35px] phone:pb-[calc(30px+var(--safe-bottom))]"
        : CloseLabel is null ? "phone:rounded-[25px] phone:gap-2.5 phone:px-5 phone:pt-[30px] phone:pb-[25px]"
        : "phone:rounded-[25px] phone:gap-[15px] phone:px-5 phone:pt-[25px] phone:pb-[30px]";

    /// <summary>Called from script when Escape dismisses the dialog.</summary>
    [JSInvokable]
    public Task DismissAsync() => OnClose.InvokeAsync();

    /// <summary>Releases the owner and, where the script was loaded, tells it to forget the dialog before releasing it.</summary>
    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        _owner?.Dispose();

        if (_module is null)
        {
            return; // never opened, so no script to release
        }

        try
        {
            await _module.InvokeVoidAsync("forget", _dialog);
            await _module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // The window closed underneath it; nothing runs there to release.
        }
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only a change of IsOpen reaches the script.
        if (IsOpen == _isShown)
        {
            return;
        }

        _isShown = IsOpen;
        _owner ??= DotNetObjectReference.Create(this);
        _module ??= await Script.InvokeAsync<IJSObjectReference>("import", "./_content/Pelratix.UI/Glass/Dialog.razor.js");
        await _module.InvokeVoidAsync(IsOpen ? "open" : "close", _dialog, _owner, IsBlocking);
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "dialog");
        builder.AddAttribute(1, "data-theme", Theme);
        builder.AddAttribute(2, "role", IsBlocking ? "alertdialog" : null);
        builder.AddAttribute(3, "aria-labelledby", _titleId);
        builder.AddAttribute(4, "aria-describedby", Message is null ? null : _messageId);
        builder.AddAttribute(5, "class", $"pop-in window-scrim glass-popup fixed bottom-[var(--keyboard,0px)] m-auto max-h-[calc(100dvh-32px-var(--keyboard,0px))] {(IsWide ? "w-[440px]" : "w-[400px]")} max-w-[calc(100vw-32px)] flex-col overflow-auto rounded-window open:flex {Spacing} {Phone}");
        builder.AddElementReferenceCapture(6, element => _dialog = element);

        // The sheet's drag handle, drawn only on the phone.
        if (IsSheet && !IsPage)
        {
            builder.AddMarkupContent(7, "<span class=\"pointer-events-none absolute top-2 left-1/2 hidden h-[5px] w-9 -translate-x-1/2 rounded-[3px] bg-white/30 phone:block\" aria-hidden=\"true\"></span>");
        }

        if (CloseLabel is not null)
        {
            builder.OpenElement(8, "header");
            builder.AddAttribute(9, "class", "relative flex h-8 shrink-0 items-center justify-between phone:h-10");
            if (BackLabel is not null)
            {
                builder.OpenComponent<RoundButton>(10);
                builder.AddComponentParameter(11, nameof(RoundButton.Shape), "<path d=\"m15 18-6-6 6-6\" />");
                builder.AddComponentParameter(12, nameof(RoundButton.Label), BackLabel);
                builder.AddComponentParameter(13, nameof(RoundButton.IsSmall), true);
                builder.AddComponentParameter(14, nameof(RoundButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<RoundButton>(15);
                builder.AddComponentParameter(16, nameof(RoundButton.Shape), "<path d=\"M18 6 6 18\" /> <path d=\"m6 6 12 12\" />");
                builder.AddComponentParameter(17, nameof(RoundButton.Label), CloseLabel);
                builder.AddComponentParameter(18, nameof(RoundButton.IsSmall), true);
                builder.AddComponentParameter(19, nameof(RoundButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
                builder.CloseComponent();
            }

            builder.OpenElement(20, "h2");
            builder.AddAttribute(21, "id", _titleId);
            builder.AddAttribute(22, "class", $"pointer-events-none absolute inset-x-12 m-0 phone:inset-x-[52px] truncate text-center text-title3 font-semibold text-label {(IsTitleHidden ? "sr-only" : null)}");
            builder.AddContent(23, Title);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\r\n            ");
            builder.AddContent(25, Action);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "h2");
            builder.AddAttribute(27, "id", _titleId);
            builder.AddAttribute(28, "class", $"m-0 text-title2 text-label {(IsTitleHidden ? "sr-only" : null)}");
            builder.AddContent(29, Title);
            builder.CloseElement();
        }

        if (Message is not null)
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "id", _messageId);
            builder.AddAttribute(32, "class", "m-0 text-body text-label-secondary");
            builder.AddContent(33, Message);
            builder.CloseElement();
        }

        builder.AddContent(34, ChildContent);

        if (Buttons is not null)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "mt-3 flex flex-wrap justify-end gap-2 phone:mt-[23px] phone:justify-start phone:gap-2.5");
            builder.AddContent(37, Buttons);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
