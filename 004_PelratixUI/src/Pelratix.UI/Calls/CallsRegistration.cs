namespace Pelratix.UI.Calls;

using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registers the <c>Calls</c> feature's service — the state behind talking to someone — in a
/// client built on it. Scoped, so each client gets its own.
/// </summary>
public static class CallsRegistration
{
    /// <summary>Adds the calls state.</summary>
    public static IServiceCollection AddCalls(this IServiceCollection services)
    {
        services.AddScoped<CallPresentation>();
        return services;
    }
}
