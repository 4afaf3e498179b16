/*
 * Reads string values from the registry key named by the RegistryKey appSetting, either under
 * HKEY_LOCAL_MACHINE or under the default profile in HKEY_USERS. Each returns an empty string when
 * the key is absent or reading fails, and null when the key exists but the value does not.
 */
using System.Configuration;
using Microsoft.Win32;

namespace DraveDor
{
    public class RegistryInfo
    {
        public static string GetLocalMachineValue(string name)
        {
            string val = string.Empty;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ConfigurationManager.AppSettings["RegistryKey"]))
                {
                    if (key != null)
                    {
                        // The cast throws for a value that is not a string, such as a DWORD. The
                        // exception is caught before assignment, so the empty default is returned.
                        val = (string)key.GetValue(name);
                    }
                }
            }
            catch
            {
            }

            return val;
        }

        public static string GetUsersValue(string name)
        {
            string val = string.Empty;
            string regKey;

            try
            {
                // .DEFAULT is the default profile's hive, not the hive of the user running the
                // program.
                regKey = @".DEFAULT\" + ConfigurationManager.AppSettings["RegistryKey"];

                using (RegistryKey key = Registry.Users.OpenSubKey(regKey))
                {
                    if (key != null)
                    {
                        val = (string)key.GetValue(name);
                    }
                }
            }
            catch
            {
            }

            return val;
        }
    }
}
