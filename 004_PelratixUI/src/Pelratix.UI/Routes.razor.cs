/*
 * After the first render, subscribes to Session.Changed, applies the appearance and starts
 * watching window size; each session change then runs Appearance.FollowAsync, and Dispose
 * unsubscribes.
 */
using System;
using System.Threading.Tasks;
using Pelratix.Client.Sessions;
using Pelratix.UI.Layout;
using Pelratix.UI.Settings;
using Microsoft.AspNetCore.Components;

namespace Pelratix.UI
{
    public partial class Routes : ComponentBase, IDisposable
    {
        [Inject]
        private Appearance Appearance { get; set; }

        [Inject]
        private WindowSize WindowSize { get; set; }

        [Inject]
        private Session Session { get; set; }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Session.Changed -= OnChanged;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender == false)
                return;

            Session.Changed += OnChanged;

            await Appearance.ApplyAsync();
            await WindowSize.WatchAsync();
        }

        /// <summary>
        /// InvokeAsync runs the work on the component's dispatcher, and the catch sends failures to
        /// DispatchExceptionAsync so the renderer sees them rather than losing them in the
        /// discarded task.
        /// </summary>
        private void OnChanged() => InvokeAsync(async () =>
        {
            try
            {
                await Appearance.FollowAsync();
            }
            catch (Exception ex)
            {
                await DispatchExceptionAsync(ex);
            }
        });
    }
}
