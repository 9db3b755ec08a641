using Pelratix.Client.Relay;
using Pelratix.Client.Sessions;

namespace Pelratix.UI.Entry;

/// <summary>
/// Where a notice about an update points: the store or release a download answers to.
/// </summary>
public static class UpdateLinks
{
    /// <summary>The page a download notice opens when the update names no store.</summary>
    public const string DownloadPage = "https://messenger.example/download";

    /// <summary>Whether the update is carried into by reloading, which only a served web page answers to.</summary>
    public static bool IsReload(HostKind host) =>
        string.Equals(host.Platform, "web", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Where the update is had, the store the update names first and the download page behind it.</summary>
    public static string Of(AppUpdate update) => string.IsNullOrWhiteSpace(update.Store) ? DownloadPage : update.Store;
}
