using System.Globalization;

namespace Pelratix.UI.Design;

/// <summary>How a file's size is written on its card.</summary>
public static class FileCard
{
    /// <summary>The size in bytes, kilobytes or megabytes (of 1024), rounded to what a glance needs.</summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => bytes.ToString(CultureInfo.InvariantCulture) + " B",
        < 1048576 => (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB",
        < 10485760 => (bytes / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB",
        _ => (bytes / 1048576.0).ToString("0", CultureInfo.InvariantCulture) + " MB",
    };
}
