using System.Globalization;
using Pelratix.Protocol;

namespace Pelratix.Client.Relay;

/// <summary>
/// Tells an app that the version it was built at is behind one of the relay's releases, and how
/// strongly: required for a version below the relay's minimum, optional for one below its
/// recommended one.
/// </summary>
/// <param name="IsRequired">
/// Whether the version the app was built at is below the relay's minimum.
/// </param>
/// <param name="Version">The version to install.</param>
/// <param name="Store">Where the release says to get that version.</param>
public sealed record AppUpdate(bool IsRequired, string Version, string Store) {

   /// <summary>
   /// Which update the <paramref name="platform"/> release of <paramref name="status"/> offers, or
   /// <c>null</c> when <paramref name="appVersion"/> is below neither that release's minimum nor
   /// its recommended version, or when any of these is not a version.
   /// </summary>
   public static AppUpdate? Of(RelayStatus? status, string platform, string appVersion) {
      if(status?.Releases == null || VersionOf(appVersion) is not { } installed)
         return null;

      var release = status.Releases.FirstOrDefault(named => string.Equals(named.Key, platform, StringComparison.OrdinalIgnoreCase)).Value;

      if(release == null || VersionOf(release.Recommended) is not { } recommended || VersionOf(release.Minimum) is not { } minimum)
         return null;

      var required = installed < minimum;

      if(!required && installed >= recommended)
         return null;

      var version = recommended > minimum ? release.Recommended : release.Minimum;

      return new AppUpdate(required, version, release.Store);
   }

   /// <summary>
   /// <paramref name="text"/> as a version, or <c>null</c> when it is not one, in .NET's
   /// <c>Major.Minor.Build.Revision</c> form: any tag or metadata that follows the numbers is
   /// ignored, and parts left out count as <c>0</c>.
   /// </summary>
   private static Version? VersionOf(string text) {
      var numbers = new string(text.Trim().TakeWhile(letter => char.IsAsciiDigit(letter) || letter == '.').ToArray())
                   .Split('.', StringSplitOptions.RemoveEmptyEntries);

      if(numbers.Length is > 4 or 0)
         return null;

      var parsed = new int[4];
      for(int i = 0; i < numbers.Length; i++)
         if(!int.TryParse(numbers[i], NumberStyles.None, CultureInfo.InvariantCulture, out parsed[i]))
            return null;

      return new Version(parsed[0], parsed[1], parsed[2], parsed[3]);
   }
}
