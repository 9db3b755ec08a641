#pragma warning disable CA1812 // Never instantiated directly: only registered for the host to fill.

namespace Pelratix.UI.Extensions;

using Pelratix.Client;
using Pelratix.Client.Extensions;
using Pelratix.Client.Media;
using Pelratix.UI.Calls;
using Pelratix.UI.Chats;
using Pelratix.UI.Contacts;
using Pelratix.UI.Entry;
using Pelratix.UI.Layout;
using Pelratix.UI.Platform.Media;
using Pelratix.UI.Settings;
using Pelratix.UI.Words;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

/// <summary>Wires the Blazor interface — the whole of it, the platform bridge included — into a host's services.</summary>
/// <remarks>The wording, the browser's media and sound bridges, the self-check, the appearance and window size, then the client and every screen's own registrations. The bridges are only added where the host has not registered its own.</remarks>
public static class InterfaceRegistration
{
    /// <param name="sessionLifetime">The lifetime handed on to the client's own registration — <see cref="Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton"/> by default.</param>
    public static Microsoft.Extensions.DependencyInjection.IServiceCollection AddPelratixInterface(
        this Microsoft.Extensions.DependencyInjection.IServiceCollection services,
        Microsoft.Extensions.DependencyInjection.ServiceLifetime sessionLifetime = Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton)
    {
        // TryAdd leaves alone anything the host registered before calling this, so a host swaps
        // out a bridge by registering its own first. The plain Add lines are never skipped.
        services.TryAddSingleton<IWording, ResourceWording>();
        services.TryAddScoped<ICallConnection, BrowserCallConnection>();
        services.TryAddScoped<ICallDevices, BrowserCallDevices>();
        services.AddScoped<Photos>();
        services.TryAddScoped<IVoiceRecorder, BrowserVoiceRecorder>();
        services.TryAddScoped<IVoicePlayer, BrowserVoicePlayer>();
        services.AddScoped<VoicePlayback>();
        services.TryAddScoped<ISounds, BrowserSounds>();
        // The self-check stays off unless the host has already registered its own SelfCheckRun.
        services.TryAddSingleton(new Pelratix.UI.Platform.Checks.SelfCheckRun(isRequested: false));
        services.AddScoped<Pelratix.UI.Platform.Checks.SelfCheck>();
        services.AddScoped<Appearance>();
        services.AddScoped<WindowSize>();
        services.TryAddScoped<IGroupConnection, BrowserGroupConnection>();

        // sessionLifetime goes only to the client's registration. The screen registrations chained
        // after it take none.
        return services.AddClient(sessionLifetime)
            .AddEntry()
            .AddChats()
            .AddContacts()
            .AddCalls();
    }
}
