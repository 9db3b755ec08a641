/*
 * When a self-check run has been requested, runs the device checks once after the first render,
 * stores the results, queues a re-render and then finishes the run. Otherwise the page renders an
 * empty list, with one item per stored check showing its name and detail.
 */
namespace Pelratix.UI.Entry;

using Pelratix.UI.Layout;
using Pelratix.UI.Platform.Checks;

/// <summary>The self-test's results page: runs the device checks once after the first render, when a run was requested, then lists each with its outcome.</summary>
[Microsoft.AspNetCore.Components.Layout(typeof(Bare))]
[Microsoft.AspNetCore.Components.Route("/checks")]
public class Checks : Microsoft.AspNetCore.Components.ComponentBase
{
    private System.Collections.Generic.IReadOnlyList<DeviceCheck> _checks = [];

    [Microsoft.AspNetCore.Components.Inject]
    private SelfCheckRun Run { get; set; } = null!;

    [Microsoft.AspNetCore.Components.Inject]
    private SelfCheck Check { get; set; } = null!;

    protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
    {
        // Later renders return here, so the checks run at most once per component instance.
        if (!firstRender || !this.Run.IsRequested)
        {
            return;
        }

        this._checks = await this.Check.RunAsync(CancellationToken.None);
        // A render is not queued automatically after OnAfterRenderAsync, so without this call the
        // list would stay empty.
        this.StateHasChanged();
        this.Run.Finish();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
#pragma warning disable ASP0006, ASPLIB0002, MA0092, BL0006 // Component API
        __builder.OpenElement(0, "ul");
        __builder.AddAttribute(1, "class", "checks");
        __builder.AddAttribute(2, "role", "list");
        __builder.AddAttribute(3, "b-pzb6ui6svu");
        foreach (var check in this._checks)
        {
            __builder.OpenElement(4, "li");
            // Concatenating null adds nothing, so a passed or skipped check gets "check " and any
            // other check gets "check is-failed".
            __builder.AddAttribute(5, "class", "check " + (check.IsPassed || check.IsSkipped ? null : "is-failed"));
            __builder.AddAttribute(6, "b-pzb6ui6svu");
            __builder.AddContent(7, check.Name);
            __builder.AddMarkupContent(8, " · ");
            __builder.AddContent(9, check.Detail);
            __builder.CloseElement();
        }

        __builder.CloseElement();
#pragma warning restore ASP0006, ASPLIB0002, MA0092, BL0006 // Component API
    }
}
