/*
 * Relays the terms checkbox state through IsAccepted and IsAcceptedChanged, and splits TermsAccept
 * around its {0} placeholder so a link can take its place.
 */
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI.Entry;

public partial class TermsConsent
{
    public const string TermsPage = "https://messenger.example/terms";

    [Parameter]
    public bool IsAccepted { get; set; }

    [Parameter]
    public EventCallback<bool> IsAcceptedChanged { get; set; }

    [Parameter]
    public bool IsCentered { get; set; }

    internal static string Before =>
        Messages.Welcome.TermsAccept.Split("{0}", StringSplitOptions.None)[0];

    internal static string After =>
        Messages.Welcome.TermsAccept.Split("{0}", StringSplitOptions.None) is { Length: >= 2 } parts
            ? parts[1]
            : string.Empty;

    /// <summary>
    /// Only a boolean true counts as accepted, and any other value, null included, reports false.
    /// </summary>
    private Task ChangeAsync(ChangeEventArgs change) =>
        IsAcceptedChanged.InvokeAsync(change.Value is true);
}
