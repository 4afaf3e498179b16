/*
 * Builds folder paths from appSettings values. GetLogDir and GetAppDataSubDir append the LogDir or
 * SubDir setting to the roaming ApplicationData folder, and GetSubDir returns SubDir alone. Each
 * method swallows exceptions and returns whatever it had built so far.
 */
using System;
using System.Configuration;

namespace DraveDor
{
    public class ConfigurationInfo
    {
        public static string GetLogDir()
        {
            string path = string.Empty;

            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                string logDir = ConfigurationManager.AppSettings["LogDir"];

                path += logDir;
            }
            catch
            {
            }

            return path;
        }

        public static string GetAppDataSubDir()
        {
            string path = string.Empty;

            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                string subDir = ConfigurationManager.AppSettings["SubDir"];

                path += subDir;
            }
            catch
            {
            }

            return path;
        }

        public static string GetSubDir()
        {
            string path = string.Empty;

            try
            {
                // A missing key gives null rather than an empty string. The "--r" branch in
                // Program checks for this with IsNullOrEmpty.
                path = ConfigurationManager.AppSettings["SubDir"];
            }
            catch
            {
            }

            return path;
        }
    }
}
