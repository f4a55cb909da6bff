using System;
using System.Text.RegularExpressions;

namespace Ralnelix.Hub.Bootstrap.UI.Utils
{
    public static class VersionUtils
    {
        /// <summary>
        /// Compares 2 versions given as strings. Versions need to follow the System.Version.Major.Minor.Build.Revision format
        /// </summary>
        public static int CompareTo(string version1, string version2)
        {
            // If version2 does not parse it becomes null, and any parsed version compares greater
            // than null, giving 1.
            Version.TryParse(version1, out var majorMinorBuildRevision1);
            Version.TryParse(version2, out var majorMinorBuildRevision2);
            return majorMinorBuildRevision1.CompareTo(majorMinorBuildRevision2);
        }

        /// <summary>
        /// Returns the system.version with a max of 3 significant digits.
        /// Major.Minor.Build.Revision -> Major.Minor.Build
        /// </summary>
        public static string ToFormattedString(Version version, int maxFieldCount = 3)
        {
            if (version != null)
            {
                return Regex.Replace(version.ToString(maxFieldCount), @"(\.0)*$", string.Empty);
            }
            return string.Empty;
        }
    }
}
