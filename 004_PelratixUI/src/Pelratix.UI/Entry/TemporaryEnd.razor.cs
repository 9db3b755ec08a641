/*
 * Confirms ending a temporary session: EndAsync first notifies the parent through OnClose, then
 * awaits Session.EndTemporaryAsync, so if OnClose throws, the end is never requested.
 */
using Pelratix.Client.Sessions;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Entry;

public partial class TemporaryEnd
{
    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Inject]
    private Session Session { get; set; } = null!;

    private async Task EndAsync()
    {
        await OnClose.InvokeAsync();
        await Session.EndTemporaryAsync();
    }
}
