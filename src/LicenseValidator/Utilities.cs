/*
 * Thin helpers over Registry.LocalMachine that read and write single string values, creating the
 * key when a write finds it missing.
 */
using Microsoft.Win32;

namespace Ralnelix.Hub.Bootstrap.UI.LicenseValidator
{
    public static class Utilities
    {
        public static void WriteToRegistry(string keyLocation, string name, string value)
        {
            using (var rk = Registry.LocalMachine.OpenSubKey(keyLocation, true))
            {
                if (rk == null)
                {
                    // CreateSubKey builds the whole missing path, including intermediate keys, and
                    // the key is then reopened for writing before the value is set.
                    Registry.LocalMachine.CreateSubKey(keyLocation, true);

                    using (var k = Registry.LocalMachine.OpenSubKey(keyLocation, true))
                    {
                        k?.SetValue(name, value);
                        k?.Close();
                    }
                }
                else
                {
                    rk.SetValue(name, value);
                }

                rk?.Close();
            }
        }

        public static string ReadFromRegistry(string keyLocation, string name)
        {
            string value;
            using (var rk = Registry.LocalMachine.OpenSubKey(keyLocation))
            {
                // A missing key or a missing value both give null instead of throwing.
                value = rk?.GetValue(name)?.ToString();
            }

            return value;
        }
    }
}
