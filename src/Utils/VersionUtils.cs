using System;
using System.Collections.Generic;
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
            // A version that does not parse becomes null, which compares less than any parsed version
            // and equal to another null.
            Version.TryParse(version1, out var majorMinorBuildRevision1);
            Version.TryParse(version2, out var majorMinorBuildRevision2);
            return Comparer<Version>.Default.Compare(majorMinorBuildRevision1, majorMinorBuildRevision2);
        }

        /// <summary>
        /// Returns the system.version with a max of 3 significant digits.
        /// Major.Minor.Build.Revision -> Major.Minor.Build
        /// </summary>
        public static string ToFormattedString(Version version, int maxFieldCount = 3)
        {
            if (version != null)
            {
                var fieldCount = version.Build < 0 ? 2 : version.Revision < 0 ? 3 : 4;
                return Regex.Replace(version.ToString(Math.Min(maxFieldCount, fieldCount)), @"(\.0)*$", string.Empty);
            }
            return string.Empty;
        }
    }
}
