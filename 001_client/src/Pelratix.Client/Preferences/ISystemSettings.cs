using System.Threading;

namespace Pelratix.Client.Preferences;

/// <summary>The operating system's own settings for this app, opened for the reader where the platform allows it.</summary>
public interface ISystemSettings
{
    /// <summary>Whether the platform has such settings to open.</summary>
    bool CanOpen { get; }

    /// <summary>Opens the operating system's settings for this app.</summary>
    Task OpenAsync(CancellationToken cancellationToken);
}
