using Pelratix.Client.Relay;
using Pelratix.Client.Sessions;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Pelratix.UI.Entry;

public partial class UpdateRequired : ComponentBase
{
    [Parameter, EditorRequired] public AppUpdate Update { get; set; } = null!;
    [Inject] HostKind Host { get; set; } = null!;
    [Inject] IJSRuntime Script { get; set; } = null!;

    // A served web page takes the update by reloading, which fetches the newer build.
    bool IsReload => UpdateLinks.IsReload(Host);

    string Lead => Messages.Format(IsReload ? Messages.Update.ReloadLead : Messages.Update.RequiredLead, Update.Version);

    Task ReloadAsync() => Script.InvokeVoidAsync("pelratix.reload").AsTask();
}
