namespace Pelratix.UI.Entry;

using Pelratix.Client.Relay;
using Pelratix.UI.Platform.Relay;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

/// <summary>Wires the welcome flow's checks and bridges into a host's service collection.</summary>
public static class EntryRegistration
{
    /// <summary>Adds the browser's network bridge (unless the host has its own), the server check and the burner countdown.</summary>
    public static Microsoft.Extensions.DependencyInjection.IServiceCollection AddEntry(this Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        services.TryAddScoped<INetwork, BrowserNetwork>();
        services.AddScoped<ServerCheck>();
        services.AddScoped<BurnerCountdown>();
        return services;
    }
}
