using Pelratix.Protocol;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Contacts;

/// <summary>Reporting a person: why, and whether to block them as well. The page that opens it sends the <see cref="ReportChoice"/>.</summary>
public partial class ReportSheet : ComponentBase
{
    private static IReadOnlyList<(ReportReason Reason, string Label)> Reasons =>
    [
        (ReportReason.Spam, Messages.Report.Spam),
        (ReportReason.Abuse, Messages.Report.Abuse),
        (ReportReason.Sexual, Messages.Report.Sexual),
        (ReportReason.Violence, Messages.Report.Violence),
        (ReportReason.Other, Messages.Report.Other),
    ];

    private ReportReason _reason = ReportReason.Spam;
    private bool _isBlocking;

    [Parameter] public bool IsOpen { get; set; }

    [Parameter] public EventCallback<ReportChoice> OnSend { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    private Task SendAsync() => OnSend.InvokeAsync(new ReportChoice(_reason, _isBlocking));
}
