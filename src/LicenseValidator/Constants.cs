/*
 * Holds the registry key paths and the licence reference numbers that the licence reading, writing
 * and error messages share.
 */
namespace Ralnelix.Hub.Bootstrap.UI.LicenseValidator
{
    public class Constants
    {
        public const string SETTINGS_PATH = @"SOFTWARE\RALNELIX\CDInstaller\Settings";
        public const string CDINSTALLER_PATH = @"SOFTWARE\RALNELIX\CDInstaller";
        public const int LicRefYear = 27;
        public const int LicRefRel = 0;
    }
}
