using Pelratix.Client.Locking;
using Pelratix.Client.Media;
using Pelratix.Client.Preferences;
using Pelratix.Client.Relay;
using Pelratix.Client.Sessions;
using Pelratix.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pelratix.Client.Extensions;

/// <summary>
/// Wires the <see cref="Session"/> and its host with their defaults, so a console host calls one
/// line instead of repeating the Core and Storage grammars. Each collaborator absent here
/// arrives from the host, and a host that supplies its own simply replaces the default — the
/// defaults stand in unless the host replaces them.
/// </summary>
public static class ClientRegistration
{
    /// <summary>
    /// Adds the session with the defaults Core and Storage expect. A mobile host keeps the
    /// session alive with the app, so it passes <see cref="ServiceLifetime.Singleton"/>.
    /// </summary>
    public static IServiceCollection AddClient(this IServiceCollection services,
        ServiceLifetime sessionLifetime = ServiceLifetime.Singleton)
    {
        // Infrastructure, unless the host supplies its own.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);

        // Platform-specific by nature: a console host keeps the secret and takes no events, so
        // the defaults stand unless a host has something to say.
        services.TryAddSingleton<IBiometrics, NoBiometrics>();
        services.TryAdd(new ServiceDescriptor(typeof(IDeviceSecret), typeof(MemoryDeviceSecret), sessionLifetime));
        services.TryAddSingleton<IWakeSubscription, NoWakeSubscription>();

        // The system's call screen and its audio, devices, and notices, default like the rest:
        // a console host reads nothing of them, and a mobile host supplies its own.
        services.TryAddSingleton<ISystemCalls, NoSystemCalls>();
        services.TryAddSingleton<ICallAudio, NoCallAudio>();
        services.TryAddSingleton<ICallDevices, NoCallDevices>();
        services.TryAddSingleton<ISystemNotices, NoSystemNotices>();
        // The one place the system's call screen is reached through, one for the whole program.
        services.AddSingleton<SystemCallScreen>();

        // How this particular host runs, and the session it drives together.
        services.TryAddSingleton(new HostKind(false, false));
        services.Add(new ServiceDescriptor(typeof(Session), typeof(Session), sessionLifetime));

        // The media a call and a group call keep, written by the session and read by the screens:
        // scoped to the one that asks — a call's host, a group call's host — so a console host holds
        // neither and a mobile host, running one at a time, sees them live and reset.
        services.AddScoped<CallMedia>();
        services.AddScoped<GroupMedia>();

        // The sounds of a call, played by whichever host presents it.
        services.AddScoped<CallSounds>();
        return services;
    }
}
