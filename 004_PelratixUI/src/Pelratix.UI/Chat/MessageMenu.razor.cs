/*
 * Renders a chat message's context menu as a Blazor component whose render tree is built in code.
 * A caller calls one of the two OpenAsync overloads. PrepareAsync stores the message, the
 * per-recipient delivery list and a deferred opening action, requests a render, and reports the
 * message id through OnOpenChanged. After that render, OnAfterRenderAsync runs the stored action
 * once against the captured Menu. The items shown depend on the message's Letter type, its
 * Direction and the caller's predicates, and each item click forwards the current message to its
 * EventCallback; closing reports null through OnOpenChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelratix.Core.Conversations;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Chat;

public class MessageMenu : ComponentBase
{
    private const string ReplyShape = "<path d=\"M20 18v-2a4 4 0 0 0-4-4H4\" /> <path d=\"m9 17-5-5 5-5\" />";
    private const string CopyShape = "<rect width=\"14\" height=\"14\" x=\"8\" y=\"8\" rx=\"2\" ry=\"2\" /> <path d=\"M4 16c-1.1 0-2-.9-2-2V4c0-1.1.9-2 2-2h10c1.1 0 2 .9 2 2\" />";
    private const string EditShape = "<path d=\"M21.174 6.812a1 1 0 0 0-3.986-3.987L3.842 16.174a2 2 0 0 0-.5.83l-1.321 4.352a.5.5 0 0 0 .623.622l4.353-1.32a2 2 0 0 0 .83-.497z\" /> <path d=\"m15 5 4 4\" />";
    private const string PlayShape = "<path d=\"M5 5a2 2 0 0 1 3.008-1.728l11.997 6.998a2 2 0 0 1 .003 3.458l-12 7A2 2 0 0 1 5 19z\" />";
    private const string SaveShape = "<path d=\"M12 15V3\" /> <path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\" /> <path d=\"m7 10 5 5 5-5\" />";
    private const string ReportShape = "<path d=\"M22 17a2 2 0 0 1-2 2H6.828a2 2 0 0 0-1.414.586l-2.202 2.202A.71.71 0 0 1 2 21.286V5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2z\" /> <path d=\"M12 15h.01\" /> <path d=\"M12 7v4\" />";
    private const string DeleteShape = "<path d=\"M10 11v6\" /> <path d=\"M14 11v6\" /> <path d=\"M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6\" /> <path d=\"M3 6h18\" /> <path d=\"M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2\" />";

    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it stays null until the first render;
    /// OnAfterRenderAsync cannot open the menu before then.
    /// </summary>
    private Menu? _menu;

    [Parameter] public EventCallback<Guid?> OnOpenChanged { get; set; }
    [Parameter] public bool CanReply { get; set; } = true;
    [Parameter] public EventCallback<Message> OnReply { get; set; }
    [Parameter] public EventCallback<Message> OnEdit { get; set; }
    [Parameter] public Func<Message, bool>? IsEditable { get; set; }
    /// <summary>
    /// Editing also requires CanReply, so when replies are disabled Edit is hidden even for
    /// editable messages; a null IsEditable or no message yields false.
    /// </summary>
    private bool CanEdit => CanReply && _message is { } message && IsEditable?.Invoke(message) == true;

    [Parameter] public Func<Message, bool>? IsReactable { get; set; }
    [Parameter] public Func<Message, string?>? ReactionOf { get; set; }
    [Parameter] public EventCallback<(Message Message, string Emoji)> OnReact { get; set; }
    /// <summary>
    /// A null IsReactable hides the whole reaction row.
    /// </summary>
    private bool CanReact => _message is { } message && IsReactable?.Invoke(message) == true;
    /// <summary>
    /// Compared against each offered emoji in BuildItems to decide which button is marked
    /// aria-checked and tinted.
    /// </summary>
    private string? Chosen => _message is { } message ? ReactionOf?.Invoke(message) : null;
    /// <summary>
    /// Starts empty so BuildItems can test Count before any open; an empty list hides the
    /// delivered-to block and its separator.
    /// </summary>
    private IReadOnlyList<(string Name, string Identity, Delivery Delivery)> _copies = [];
    [Parameter] public EventCallback<Message> OnCopy { get; set; }
    [Parameter] public EventCallback<Message> OnPlay { get; set; }
    [Parameter] public EventCallback<Message> OnSave { get; set; }
    [Parameter] public EventCallback<Message> OnReport { get; set; }
    [Parameter] public EventCallback<Message> OnDelete { get; set; }
    /// <summary>
    /// Only incoming messages whose Letter is one of these five types get a Report item; an
    /// outgoing Note, for example, does not.
    /// </summary>
    private bool IsReportable =>
        _message is { Direction: Direction.Incoming, Letter: Note or Attachment or VoiceNote or VideoNote or Sticker };

    private Message? _message;
    /// <summary>
    /// Pending open action set by PrepareAsync and consumed by the next OnAfterRenderAsync that has
    /// a Menu reference.
    /// </summary>
    private Func<Menu, Task>? _opening;

    /// <summary>
    /// Anchored overload: passes whether the message is outgoing as the third argument to
    /// Menu.OpenAsync.
    /// </summary>
    public Task OpenAsync(Message message, IReadOnlyList<(string Name, string Identity, Delivery Delivery)> copies, MenuOpening opening)
    {
        return PrepareAsync(message, copies, menu => menu.OpenAsync(opening.Anchor, opening.IsByKeyboard, message.Direction == Direction.Outgoing));
    }

    /// <summary>
    /// Coordinate overload: x, y and the optional above value are forwarded to Menu.OpenAsync
    /// unchanged.
    /// </summary>
    public Task OpenAsync(Message message, IReadOnlyList<(string Name, string Identity, Delivery Delivery)> copies, double x, double y, double? above = null)
    {
        return PrepareAsync(message, copies, menu => menu.OpenAsync(x, y, above));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The action is read into a local and the field is cleared before awaiting, so a render
        // that completes while the menu is opening finds nothing pending and cannot run it a
        // second time.
        var opening = _opening;
        // If either is missing, the pending action is kept and retried after a later render.
        if (opening is null || _menu is null)
        {
            return;
        }

        _opening = null;
        await opening(_menu);
    }

    private static string CopyText(Delivery delivery)
    {
        // Delivered, Sent and Sending get their own text; every other value, Failed included,
        // shows the failed text.
        return delivery switch
        {
            Delivery.Delivered => Pelratix.UI.Messages.Groups.CopyDelivered,
            Delivery.Sent => Pelratix.UI.Messages.Groups.CopySent,
            Delivery.Sending => Pelratix.UI.Messages.Groups.CopySending,
            _ => Pelratix.UI.Messages.Groups.CopyFailed,
        };
    }

    /// <summary>
    /// The fields are set before StateHasChanged so the requested render builds items for this
    /// message, and the menu is opened only afterwards, once those items exist.
    /// </summary>
    private async Task PrepareAsync(Message message, IReadOnlyList<(string Name, string Identity, Delivery Delivery)> copies, Func<Menu, Task> opening)
    {
        _message = message;
        _copies = copies;
        _opening = opening;
        StateHasChanged();
        await OnOpenChanged.InvokeAsync(message.Id);
    }

    private Task ClosedAsync()
    {
        // Null tells the owner that no message's menu is open.
        return OnOpenChanged.InvokeAsync(null);
    }

    private Task ReactAsync(string emoji)
    {
        // Returns a completed task when no message has been set.
        return _message is { } message ? OnReact.InvokeAsync((message, emoji)) : Task.CompletedTask;
    }

    /// <summary>
    /// Reads _message at click time, so the callback gets whichever message the menu was last
    /// opened for.
    /// </summary>
    private Task Choose(EventCallback<Message> action)
    {
        return _message is { } message ? action.InvokeAsync(message) : Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Menu>(0);
        builder.AddComponentParameter(1, "Label", Messages.Dialogue.MessageMenu);
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, ClosedAsync));
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildItems);
        // The captured instance is what OnAfterRenderAsync passes to the stored opening action.
        builder.AddComponentReferenceCapture(4, component => _menu = (Menu)component);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sections are emitted in a fixed order: delivery list, reactions, type-specific actions,
    /// report, then a separator and Delete.
    /// </summary>
    private void BuildItems(RenderTreeBuilder builder)
    {
        if (_copies.Count > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col gap-1 px-2.5 pt-1 pb-1.5");
            builder.AddAttribute(2, "role", "presentation");
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "text-footnote font-semibold text-label-secondary");
            builder.AddContent(5, Messages.Groups.DeliveredTo);
            builder.CloseElement();
            // The row sequence numbers 6 to 16 repeat on every pass through this loop; only the
            // element order distinguishes the rows.
            foreach (var (name, identity, delivery) in _copies)
            {
                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "class", "flex min-w-0 items-center gap-1.5 text-callout");
                builder.OpenComponent<Moon>(8);
                builder.AddComponentParameter(9, "Seed", identity);
                builder.AddComponentParameter(10, "Size", 16);
                builder.CloseComponent();
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "min-w-0 flex-1 truncate");
                builder.AddContent(13, name);
                builder.CloseElement();
                builder.OpenElement(14, "span");
                // Only Failed uses the danger colour; every other state uses the secondary label
                // colour.
                builder.AddAttribute(15, "class", "shrink-0 " + (delivery == Delivery.Failed ? "text-danger" : "text-label-secondary"));
                builder.AddContent(16, CopyText(delivery));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenComponent<MenuSeparator>(17);
            builder.CloseComponent();
        }

        if (CanReact)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "role", "group");
            builder.AddAttribute(20, "aria-label", Messages.Dialogue.Reactions);
            builder.AddAttribute(21, "data-reactions");
            builder.AddAttribute(22, "class", "flex shrink-0 items-center justify-between px-[3px] py-0.5 phone:px-1");
            foreach (var emoji in Reactions.Offered)
            {
                // Chosen is evaluated once per emoji, so ReactionOf is invoked once for each
                // offered emoji.
                var isChosen = emoji == Chosen;
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "type", "button");
                builder.AddAttribute(25, "role", "menuitemradio");
                builder.AddAttribute(26, "aria-checked", isChosen ? "true" : "false");
                builder.AddAttribute(27, "aria-label", emoji);
                // The buttons stay out of the sequential tab order.
                builder.AddAttribute(28, "tabindex", "-1");
                builder.AddAttribute(29, "data-emoji", emoji);
                // foreach gives each iteration its own emoji variable, so each button's lambda
                // reacts with its own emoji rather than the last one.
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReactAsync(emoji)));
                builder.AddAttribute(31, "class", "grid size-8 cursor-pointer place-items-center rounded-full border-0 p-0 font-sans text-[19px] leading-none outline-none phone:size-10 phone:text-[24px] phone:press-tint " + (isChosen ? "bg-accent/28" : "bg-transparent focus:bg-tint/12"));
                builder.AddContent(32, emoji);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenComponent<MenuSeparator>(33);
            builder.CloseComponent();
        }

        // A null message, or a Letter matching none of these cases, adds no type-specific items.
        // For example, an incoming Sticker gets Copy, then Report, then the separator and Delete.
        switch (_message?.Letter)
        {
            case Note:
                // Reply is conditional here and for Attachment, but Copy always appears.
                if (CanReply)
                {
                    AddItem(builder, 40, ReplyShape, Messages.Dialogue.Reply, OnReply);
                }
                AddItem(builder, 41, CopyShape, Messages.Common.Copy, OnCopy);
                if (CanEdit)
                {
                    AddItem(builder, 42, EditShape, Messages.Dialogue.Edit, OnEdit);
                }
                break;
            case VoiceNote:
                AddItem(builder, 43, PlayShape, Messages.Dialogue.Listen, OnPlay);
                AddItem(builder, 44, CopyShape, Messages.Common.Copy, OnCopy);
                break;
            case Attachment:
                if (CanReply)
                {
                    AddItem(builder, 45, ReplyShape, Messages.Dialogue.Reply, OnReply);
                }
                AddItem(builder, 46, CopyShape, Messages.Common.Copy, OnCopy);
                AddItem(builder, 47, SaveShape, Messages.Dialogue.SavePhoto, OnSave);
                break;
            case VideoNote or Sticker:
                AddItem(builder, 48, CopyShape, Messages.Common.Copy, OnCopy);
                break;
        }

        if (IsReportable)
        {
            AddItem(builder, 49, ReportShape, Messages.Report.Action, OnReport);
        }

        // The separator and Delete are added unconditionally, even when there is no message or no
        // other item.
        builder.OpenComponent<MenuSeparator>(50);
        builder.CloseComponent();
        AddItem(builder, 51, DeleteShape, Messages.Dialogue.DeleteHere, OnDelete, isDanger: true);
    }

    /// <summary>
    /// OpenRegion gives each item its own sequence scope, so the inner numbers 0 to 4 don't collide
    /// between items. The distinct outer numbers 40 to 51 let the differ match items when
    /// conditional ones such as Reply or Edit appear or disappear.
    /// </summary>
    private void AddItem(RenderTreeBuilder builder, int sequence, string shape, string text, EventCallback<Message> action, bool isDanger = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MenuItem>(0);
        builder.AddComponentParameter(1, "Shape", shape);
        // Without isDanger the parameter is not set at all, leaving MenuItem's own default in
        // place.
        if (isDanger)
        {
            builder.AddComponentParameter(2, "IsDanger", true);
        }
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(action)));
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
