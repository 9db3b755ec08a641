using Pelratix.Client.Locking;
using Pelratix.Client.Preferences;
using Pelratix.Client.Sessions;
using Pelratix.Core.Ports;
using Pelratix.Storage;
using Pelratix.UI.Extensions;
using Pelratix.UI.Platform.Checks;

namespace Pelratix.App;

/// <summary>What the host hands the interface that nothing else registers.</summary>
public static class HostRegistration
{
    /// <summary>The interface and the session over the device's data folder <paramref name="data"/>; <paramref name="checks"/> asks for a run of the self-check at /checks.</summary>
    public static IServiceCollection AddPelratixHost(this IServiceCollection services, string data, bool checks = false)
    {
        string folder = Path.GetFullPath(data);
        Directory.CreateDirectory(folder);
        services.AddLogging();
        services.AddSingleton<ISettings>(new FileSettings(Path.Combine(folder, "settings.json")));
        services.AddSingleton<IKeychain>(new FileKeychain(Path.Combine(folder, "identity.key")));
        services.AddSingleton<IDeviceSecret>(new FileDeviceSecret(Path.Combine(folder, "device.key")));
        services.AddSingleton(new DevicePaths(Path.Combine(folder, "vault.db")));
        services.AddSingleton(new HostKind(IsLinkedOnly: false, IsWindowed: true)
        {
            Platform = "web",
            AppVersion = typeof(HostRegistration).Assembly.GetName().Version?.ToString(3) ?? string.Empty,
        });
        services.AddSingleton(new SelfCheckRun(checks));
        return services.AddPelratixInterface();
    }
}
