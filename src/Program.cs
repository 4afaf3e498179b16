/*
 * Command-line entry point that performs one maintenance action, chosen by the first argument, and
 * exits without showing a window. Logging is registered first so every branch can write to the
 * dated log. "--k" kills processes named in configuration, "--r" deletes the application's data
 * folders for the current user and then for each profile folder on the machine, "--l" opens a URL
 * read from the registry, and "--m" runs Utility.Migration. Any other argument does nothing; with
 * no argument, args[0] throws and the outer catch logs it.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Configuration;

namespace DraveDor
{
    static class Program
    {
        /// <summary>
        /// Folder name placed under the SubDir path, both in the current-user removal and in each
        /// profile's removal.
        /// </summary>
        public static string instancesFolder = "instances";
        /// <summary>
        /// Set only by the "--r" branch. It starts empty, so the first Path.Combine returns the
        /// AppData path unchanged.
        /// </summary>
        public static string instancesFolderPath = string.Empty;

        [STAThread]
        static void Main( string[] args )
        {
            try
            {
                // Registered before anything else so that every later DBG call reaches the log
                // file.
                DBG.AddListener("DraveDor.exe.log");
            }
            catch
            {
            }

            try
            {
                if (args[0] == "--k")
                {
                    string processName = ConfigurationManager.AppSettings["ProcessName"];
                    // GetProcessesByName matches names without the ".exe" extension. If Kill
                    // throws on any process, the loop ends through the outer catch and the info
                    // line is not written.
                    Process[] p = Process.GetProcessesByName(processName);
                    foreach (Process proc in p)
                    {
                        proc.Kill();
                    }

                    // Kill returns without waiting for the process to exit, so this 3000 ms pause
                    // gives the processes time to end before Main returns.
                    System.Threading.Thread.Sleep(3000);
                    DBG.INFO("Quit Gartelix AutoBackup processes.");
                }
                else if (args[0] == "--r")
                {
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    // The vendor folder directly under AppData. It is removed last, and only when
                    // no subfolders remain in it.
                    string baseDir = path + @"\Gartelix";

                    path = ConfigurationInfo.GetAppDataSubDir();

                    // Without SubDir the path is the bare AppData folder, so nothing is removed.
                    if (string.IsNullOrEmpty(ConfigurationInfo.GetSubDir()))
                    {
                        throw new ConfigurationErrorsException("The SubDir setting is missing.");
                    }

                    // Combining with an empty string returns path itself, and the next line
                    // appends "instances", giving "...\Vendor\App\instances".
                    instancesFolderPath = Path.Combine(instancesFolderPath, path);
                    instancesFolderPath = Path.Combine(instancesFolderPath, instancesFolder);

                    try
                    {
                        if (Directory.Exists(instancesFolderPath))
                        {
                            DBG.INFO("About to remove path: " + instancesFolderPath);
                            DirectoryInfo di = new DirectoryInfo(instancesFolderPath);
                            // A failed recursive delete is logged, and the next step still runs.
                            di.Delete(true);
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.ERROR(e.ToString());
                    }

                    try
                    {
                        if (Directory.Exists(path))
                        {
                            DBG.INFO("About to remove path: " + path);
                            DirectoryInfo di = new DirectoryInfo(path);
                            // Removes the SubDir folder itself, including anything the instances
                            // step left behind. It runs before the baseDir check so that this
                            // now-empty parent can be removed.
                            di.Delete(true);
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.ERROR(e.ToString());
                    }

                    try
                    {
                        // GetDirectories throws when baseDir does not exist, and the catch logs
                        // it. Files alone do not stop the check, but the non-recursive Delete
                        // throws if any files remain, so only an empty folder is removed.
                        string[] dirs = Directory.GetDirectories(baseDir);
                        if (dirs.Length == 0)
                        {
                            DBG.INFO("About to remove path: " + baseDir);
                            DirectoryInfo dir = new DirectoryInfo(baseDir);
                            dir.Delete();
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.ERROR(e.ToString());
                    }

                    //removes standard account plans
                    RemoveStandardAccountPlans();

                    // Reached only if RemoveStandardAccountPlans returns. An exception from its
                    // unguarded directory scan goes to the outer catch and skips this line.
                    DBG.INFO("Remove \"appData\\Gartelix\\AutoBackup\" folder.");
                }
                else if (args[0] == "--l")
                {
                    try
                    {
                        // The value comes from HKEY_USERS\.DEFAULT. If it is empty or null,
                        // Process.Start throws and the error is logged.
                        string url = RegistryInfo.GetUsersValue("UninstallUrl");
                        // Given a URL, Process.Start opens it through the shell's default handler
                        // for that scheme.
                        Process.Start(url);
                        DBG.INFO("Launch survey page.");
                    }
                    catch (Exception e)
                    {
                        DBG.ERROR(e.ToString());
                    }
                }
                else if (args[0] == "--m")
                {
                    Utility.Migration();
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }
        }

        /// <summary>
        /// Removes the SubDir folder and its instances folder from each directory under the root
        /// that holds the current user's profile. The root and the AppData tail come from splitting
        /// the current user's roaming AppData path on backslashes.
        /// </summary>
        private static void RemoveStandardAccountPlans()
        {
            bool vista = false;
            string rootPath = string.Empty;
            string appDataPath = string.Empty;
            string appPath = string.Empty;
            string accountPath = string.Empty;

            DBG.INFO("Program::RemoveStandardAccountPlans() - Checking if running on Vista system");
            // Only major version 6 takes the two-token AppData branch; every other major version
            // takes the single-token branch.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 6)
            {
                DBG.INFO("Program::RemoveStandardAccountPlans() - Vista OS detected.");
                vista = true;
            }

            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] userProfileTokens = userProfile.Split('\\');
            try
            {
                if (userProfileTokens[0] != null && !userProfileTokens[0].Equals(""))
                {
                    if (userProfileTokens[1] != null && !userProfileTokens[1].Equals(""))
                    {
                        // With the tokens above, rootPath becomes "C:\Users". A path with fewer
                        // than two tokens throws IndexOutOfRangeException, which is logged, and
                        // rootPath stays empty.
                        rootPath = string.Format(@"{0}\{1}", userProfileTokens[0], userProfileTokens[1]);
                    }
                }
            }
            catch (Exception e)
            {
                DBG.ERROR("Program::RemoveStandardAccountPlans() - Exception - " + e.ToString());
            }

            if (vista)
            {
                try
                {
                    if ((userProfileTokens[3] != null && !userProfileTokens[3].Equals(""))
                        && (userProfileTokens[4] != null && !userProfileTokens[4].Equals(""))
                        )
                    {
                        DBG.INFO("Program::RemoveStandardAccountPlans() - setting Vista system AppData path");
                        // With the tokens above, appDataPath becomes "AppData\Roaming". A path
                        // with fewer than five tokens throws, which is logged, and appDataPath
                        // stays empty.
                        appDataPath = string.Format(@"{0}\{1}", userProfileTokens[3], userProfileTokens[4]);
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR("Program::RemoveStandardAccountPlans() - Exception - " + e.ToString());
                }
            }
            else
            {
                try
                {
                    if (userProfileTokens[3] != null && !userProfileTokens[3].Equals(""))
                    {
                        appDataPath = userProfileTokens[3];
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR("Program::RemoveStandardAccountPlans() - Exception - " + e.ToString());
                }
            }

            appPath = ConfigurationInfo.GetSubDir();
            // SubDir usually starts with a backslash because other methods append it directly to
            // AppData. Stripping it avoids a doubled separator in the formatted paths below.
            if (appPath.StartsWith(@"\"))
            {
                appPath = appPath.Remove(0, 1);
            }
            DBG.INFO("Program::RemoveStandardAccountPlans() - application path to search for is: " + appPath);

            // No profile is touched unless both the root and the application path are known.
            if (!rootPath.Equals("") && !appPath.Equals(""))
            {
                // Each directory under the root is treated as a profile. This call is outside any
                // try, so an access error ends the method and reaches Main's outer catch.
                string[] accounts = Directory.GetDirectories(rootPath);
                foreach (string account in accounts)
                {
                    if (account != null && !account.Equals(""))
                    {
                        // For example "C:\Users\other" gives
                        // "C:\Users\other\AppData\Roaming\Vendor\App".
                        accountPath = string.Format(@"{0}\{1}\{2}", account, appDataPath, appPath);
                        string instancesPath = string.Format(@"{0}\{1}\{2}\{3}", account, appDataPath, appPath, instancesFolder);

                        try
                        {
                            DBG.INFO("Program::RemoveStandardAccountPlans() - Checking if the following path exists: " + instancesPath);
                            if (Directory.Exists(instancesPath))
                            {
                                DirectoryInfo di = new DirectoryInfo(instancesPath);
                                // The instances folder is deleted first, and the whole application
                                // folder follows below.
                                di.Delete(true);

                                DBG.INFO("Program::RemoveStandardAccountPlans() - Removed plans from account path: " + instancesPath);
                            }
                        }
                        catch (Exception e)
                        {
                            // Failures are logged at Info level, and the loop moves on to the next
                            // profile.
                            DBG.INFO("Program::RemoveStandardAccountPlans() - Exception" + e.ToString());
                        }

                        try
                        {
                            DBG.INFO("Program::RemoveStandardAccountPlans() - Checking if the following path exists: " + accountPath);
                            if (Directory.Exists(accountPath))
                            {
                                DirectoryInfo di = new DirectoryInfo(accountPath);
                                // Recursive delete of the application folder in this profile.
                                di.Delete(true);

                                DBG.INFO("Program::RemoveStandardAccountPlans() - Removed plans from account path: " + accountPath);
                            }
                        }
                        catch (Exception e)
                        {
                            DBG.INFO("Program::RemoveStandardAccountPlans() - Exception" + e.ToString());
                        }
                    }
                }
            }
        }
    }
}
