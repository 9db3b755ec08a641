using Pelratix.Protocol;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Contacts;

/// <summary>Reporting a person or a message: why, and whether to block them as well. The page that opens it sends the <see cref="ReportChoice"/>.</summary>
public partial class ReportSheet : ComponentBase
{
    private const string ListClass =
        "flex flex-col overflow-hidden rounded-[12px] border border-solid border-tint/8 bg-tint/6 phone:rounded-[26px]";

    private const string ChoiceClass =
        "focus-ring-inset flex h-11 shrink-0 cursor-pointer items-center justify-between gap-3 border-0 border-b border-solid border-tint/8 bg-transparent px-4 text-left font-sans text-[14px] text-label transition last:border-b-0 hover:bg-tint/4 active:bg-tint/8 phone:h-[52px] phone:text-body";

    private static IReadOnlyList<(ReportReason Reason, string Label)> Reasons =>
    [
        (ReportReason.Spam, Messages.Report.Spam),
        (ReportReason.Abuse, Messages.Report.Abuse),
        (ReportReason.Sexual, Messages.Report.Sexual),
        (ReportReason.Violence, Messages.Report.Violence),
        (ReportReason.Other, Messages.Report.Other),
    ];

    private ReportReason? _reason;
    private bool _isBlocking;
    private bool _isSending;
    private bool _wasOpen;

    [Parameter] public bool IsOpen { get; set; }

    /// <summary>Whether a message is reported, which leaves this device with the report, rather than the person alone.</summary>
    [Parameter] public bool IsMessage { get; set; }

    [Parameter] public EventCallback<ReportChoice> OnSend { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Each opening starts with no reason chosen and no block.</summary>
    protected override void OnParametersSet()
    {
        if (IsOpen && !_wasOpen)
        {
            _reason = null;
            _isBlocking = false;
        }
        _wasOpen = IsOpen;
    }

    private async Task SendAsync()
    {
        if (_reason is not { } reason || _isSending)
        {
            return;
        }

        _isSending = true;
        try
        {
            await OnSend.InvokeAsync(new ReportChoice(reason, _isBlocking));
        }
        finally
        {
            _isSending = false;
        }
    }
}
