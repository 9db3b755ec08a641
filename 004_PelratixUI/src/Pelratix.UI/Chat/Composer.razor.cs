using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Pelratix.Client.Sessions;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelratix.UI.Chat;

public partial class Composer : ComponentBase, System.IAsyncDisposable
{
    // The browser refuses past the limit, so the length the person meant is the length that gets sent.
    public const int MaxLength = 60000;

    // Stands in for the style of a piece that is a mark itself, so the script can tell the marks from
    // the styled text.
    private const int MarkFlag = 32;

    [Parameter] public string Placeholder { get; set; } = Messages.Dialogue.Placeholder;
    [Parameter] public (string author, string text)? Replying { get; set; }
    [Parameter] public string? Editing { get; set; }
    [Parameter] public EventCallback OnCancelEdit { get; set; }

    [Parameter] public bool IsRecording { get; set; }
    [Parameter] public RenderFragment? Leading { get; set; }
    [Parameter] public RenderFragment? Recorder { get; set; }

    [Parameter] public EventCallback<string> OnSend { get; set; }
    [Parameter] public EventCallback<MenuOpening> OnAttach { get; set; }
    [Parameter] public string? PendingUrl { get; set; }
    [Parameter] public EventCallback OnDiscardPending { get; set; }
    [Parameter] public VideoPreparing? Preparing { get; set; }
    [Parameter] public EventCallback OnCancelVideo { get; set; }
    [Parameter] public System.Func<Task>? OnTyping { get; set; }
    [Parameter] public string? Draft { get; set; }
    [Parameter] public System.Action<string>? OnDraft { get; set; }
    [Parameter] public EventCallback OnCancelReply { get; set; }

    [Inject] private HostKind Host { get; set; } = default!;
    [Inject] private IJSRuntime Script { get; set; } = default!;

    private const string Glass = "bg-(--g-round) [-webkit-backdrop-filter:blur(var(--blur-control))] " +
      "[backdrop-filter:blur(var(--blur-control))] shadow-[inset_0_0_0_1px_var(--g-edge-round),var(--g-shadow-round)]";

    /// <summary>
    /// Enter sends only in a windowed host. Elsewhere it stays in the field as a new line.
    /// </summary>
    private bool IsSentOnEnter => Host.IsWindowed;

    // What stands in the field while it is empty. A file being prepared speaks for everything else.
    private string Prompt =>
        Preparing is { } preparing ? Messages.Format(Messages.Dialogue.PreparingVideo, preparing.Percent) :
        PendingUrl is not null ? Messages.Dialogue.CommentPlaceholder :
        Replying is not null ? Messages.Dialogue.ReplyPlaceholder : Placeholder;

    private ElementReference _field, _attach, _shown, _row;
    private IJSObjectReference? _module, _marker;
    private DotNetObjectReference<Composer>? _owner;
    // Which field the styling is drawn for, so a reused component follows the field that is actually here.
    private string? _markedField;
    private string? _shownText;
    private (int X, int Y)? _chosen;
    private string _text = string.Empty;
    private bool _isDisposed, _wasReplying;
    private string? _edited;
    private bool _isFocusDue;

    private string _setAside = string.Empty;

    protected override void OnInitialized() => _text = Draft ?? string.Empty;

    // An edit opening puts its words in the field and sets the draft aside until it ends; a reply or an edit takes the focus.
    protected override void OnParametersSet()
    {
        if (Editing != _edited)
        {
            // The draft is set aside only when an edit opens from no edit. Moving from one edit to
            // another keeps the original draft, not the first edit's words.
            if (_edited is null) _setAside = _text;
            // When the edit closes, Editing is null and the set-aside draft comes back.
            _text = Editing ?? _setAside;
            _edited = Editing;
            _isFocusDue = Editing is not null;
        }
        // Focus is due only on the change from no reply to a reply, not on every parameter set
        // while replying.
        _isFocusDue |= Replying is not null && !_wasReplying;
        _wasReplying = Replying is not null;
    }

    // The script reports where a selection stands. Its place is kept only while the selection is one
    // that can be formatted, and a place that has not changed does not redraw the screen.
    [JSInvokable]
    public void Select(int start, int end, int x, int y)
    {
        (int X, int Y)? at = Formats.CanApply(_text, start, end) ? (x, y) : null;
        if (at == _chosen)
        {
            return;
        }
        _chosen = at;
        StateHasChanged();
    }

    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        _isDisposed = true;
        await ReleaseAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (IsRecording)
        {
            return; // no field on screen, and there is nothing to bind or to measure
        }
        if (_isFocusDue)
        {
            // The flag is cleared before the await, so a render during focusing doesn't focus
            // twice.
            _isFocusDue = false;
            await _field.FocusAsync();
        }
        // The styling follows the text after every render.
        await MarkAsync();
    }

    // Where each piece ends, paired with its style, or with MarkFlag for the marks themselves, for the
    // script to draw the styling with.
    internal static int[] Ends(string text) =>
        Marks.Pieces(text).SelectMany(piece => new[] { piece.End, piece.IsMark ? MarkFlag : (int)piece.Style }).ToArray();

    private static string WordOf(Format format) => format switch
    {
        Format.Bold => Messages.Formatting.Bold,
        Format.Italic => Messages.Formatting.Italic,
        Format.Struck => Messages.Formatting.Struck,
        Format.Code => Messages.Formatting.Code,
        _ => Messages.Formatting.Quote
    };

    private static string ShapeOf(Format format) => format switch
    {
        Format.Bold => "<path d=\"M6 12h9a4 4 0 010 8H7a1 1 0 01-1-1V5a1 1 0 011-1h7a4 4 0 010 8\" />",
        Format.Italic => "<line x1=\"19\" x2=\"10\" y1=\"4\" y2=\"4\" /> <line x1=\"14\" x2=\"5\" y1=\"20\" y2=\"20\" /> <line x1=\"15\" x2=\"9\" y1=\"4\" y2=\"20\" />",
        Format.Struck => "<path d=\"M16 4H9a3 3 0 0 0-2.83 4\" /> <path d=\"M14 12a4 4 0 0 1 0 8H6\" /> <line x1=\"4\" x2=\"20\" y1=\"12\" y2=\"12\" />",
        Format.Code => "<path d=\"m16 18 6-6-6-6\" /> <path d=\"m8 6-6 6 6 6\" />",
        _ => "<path d=\"M17 5H3\" /> <path d=\"M21 12H8\" /> <path d=\"M21 19H8\" /> <path d=\"M3 12v7\" />"
    };

    // A field that is new on screen is bound afresh; the text is then drawn once for each change.
    private async Task MarkAsync()
    {
        try
        {
            if (_field.Id != _markedField) // first render, or a different field
            {
                await BindAsync();
            }
            // _marker is also null when a bind released everything because of disposal.
            if (_marker is null || _text == _shownText)
            {
                return; // this text is already shown
            }
            // Recorded before the call, so a render arriving meanwhile with the same text doesn't
            // send it twice.
            _shownText = _text;
            // Ends gives two numbers per piece. Text in three pieces sends six numbers.
            await _marker.InvokeVoidAsync("show", _text, Ends(_text));
        }
        catch (Exception ex) when (ex is JSDisconnectedException or TaskCanceledException || _isDisposed) // or a field replaced before the script reached it
        {
        }
    }

    private async Task BindAsync()
    {
        _markedField = _field.Id;
        // A new field is measured afresh; whatever state the old one left behind is not about it.
        var stale = _marker;
        _marker = null;
        _shownText = null;
        _chosen = null;
        if (stale is not null)
        {
            await stale.InvokeVoidAsync("dispose");
            await stale.DisposeAsync();
        }
        // The module is imported once and kept across fields. Only the marker belongs to one
        // field.
        _module ??= await Script.InvokeAsync<IJSObjectReference>("import", "./_content/Pelratix.UI/Chat/Composer.razor.js");
        // One owner reference serves every marker for the component's whole life.
        _owner ??= DotNetObjectReference.Create(this);
        _marker = await _module.InvokeAsync<IJSObjectReference>("mark", _field, _shown, _row, _owner);
        if (_isDisposed)
        {
            // Disposed while the script was still on its way back: no later call would come.
            await ReleaseAsync();
        }
    }

    private async Task ReleaseAsync()
    {
        var marker = _marker;
        var module = _module;
        // The fields are cleared before any await, so a release that overlaps another finds
        // nothing left to dispose twice.
        _marker = null;
        _module = null;
        try
        {
            if (marker is not null)
            {
                await marker.InvokeVoidAsync("dispose");
                await marker.DisposeAsync();
            }
            if (module is not null)
            {
                await module.DisposeAsync();
            }
        }
        catch (Exception ex) when (ex is JSDisconnectedException or TaskCanceledException)
        {
        }
        // The owner goes even when the script side is already gone.
        _owner?.Dispose();
        _owner = null;
    }

    private async Task FormatAsync(Format format)
    {
        if (_marker is null)
        {
            return;
        }
        // The script answers with start, end and the length of the text it saw.
        var measured = await _marker.InvokeAsync<int[]>("selection");
        // The text may have changed while the selection was being read; the selection is worthless then.
        if (measured is not { Length: 3 } || measured[2] != _text.Length)
        {
            return;
        }
        // The selection as the person drew it is formatted, and the script applies the resulting edit.
        if (Formats.Apply(format, _text, measured[0], measured[1]) is FieldEdit edit)
        {
            await _marker.InvokeVoidAsync("replace", edit.From, edit.To, edit.Replacement, edit.SelectionStart, edit.SelectionEnd);
        }
    }

    private Task AttachAsync(MouseEventArgs click) =>
        OnAttach.InvokeAsync(new MenuOpening(_attach, click.Detail == 0));

    private async Task InputAsync(string? value)
    {
        _text = value ?? string.Empty;
        if (Editing is not null)
        {
            return; // an edit is neither a draft nor typing
        }
        OnDraft?.Invoke(_text);
        // Only non-empty text counts as typing, so clearing the field doesn't report it.
        if (_text.Length > 0 && OnTyping is not null)
        {
            await OnTyping();
        }
    }

    private Task KeyDownAsync(KeyboardEventArgs key) => key.Key switch
    {
        "Enter" when !key.ShiftKey && !key.IsComposing && IsSentOnEnter => SendAsync(),
        "Escape" when Editing is not null => OnCancelEdit.InvokeAsync(),
        "Escape" when Replying is not null => OnCancelReply.InvokeAsync(),
        _ => Task.CompletedTask
    };

    private async Task SendAsync()
    {
        var text = _text.Trim();
        if (text.Length == 0 && PendingUrl is null)
        {
            return; // nothing to send; a file still goes off with its comment blank
        }
        _text = string.Empty; // cleared before it is handed on, so a second send has nothing left to send
        _chosen = null; // the formatting bar goes with the text
        if (Editing is null)
        {
            // An edit's words were never the draft.
            OnDraft?.Invoke(_text);
        }
        StateHasChanged();
        // The text handed on is trimmed, and it is empty when a file goes with no comment.
        await OnSend.InvokeAsync(text);
    }
}
