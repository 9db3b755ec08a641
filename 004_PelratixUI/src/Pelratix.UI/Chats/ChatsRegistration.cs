/*
 * Registers the chats services, with fallbacks for settings and haptics, per-scope chat state and
 * one app-wide SharedFiles, and returns the same collection so calls can chain.
 */
using Pelratix.Client.Media;
using Pelratix.Client.Preferences;
using Pelratix.Client.Sessions;
using Pelratix.UI.Chat;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Pelratix.UI.Chats;

/// <summary>Chats melt services.</summary>
public static class ChatsRegistration
{
    public static IServiceCollection AddChats(this IServiceCollection services)
    {
        // TryAdd keeps any earlier registration of the interface, so a platform adds its own
        // implementation before calling AddChats.
        services.TryAddSingleton<ISystemSettings, NoSystemSettings>();
        services.TryAddSingleton<IHaptics, NoHaptics>();
        services.AddScoped<Pelratix.UI.Chat.Recording>();
        services.AddScoped<Inbox>();
        services.AddScoped<PeerSearch>();
        services.AddScoped<Conversation>();
        services.AddScoped<LetterArrivals>();
        services.TryAddSingleton<SharedFiles>();
        return services;
    }
}
