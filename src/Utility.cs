/*
 * Migrates backup plan data from older install locations into the current data folder, which is
 * AppData plus the SubDir setting. Migration picks a routine by the AppName setting. Each routine
 * looks for known old folders, copies their contents with copyDirectory or moves plan XML files
 * one at a time, and then deletes the source. Most steps have their own try/catch that logs to
 * DBG, so one failed source does not stop the others. The premium path chains the most steps,
 * calling SavePlans and the other importers in a fixed order.
 */
using System;
using System.IO;
using System.Configuration;

namespace DraveDor
{
    public class Utility
    {
        /// <summary>
        /// Case-sensitive exact match on AppName. A missing or unknown name matches no case, and
        /// nothing runs. The premium and pro names both end in SavePremiumPlans, because
        /// SaveProPlans only forwards to it.
        /// </summary>
        public static void Migration()
        {
            string appName = ConfigurationManager.AppSettings["AppName"];
            switch (appName)
            {
                case "AutoBackup":
                    SavePlans();
                    break;
                case "AutoBackupPremium":
                    SavePremiumPlans();
                    break;
                case "AutoBackupPro":
                    SaveProPlans();
                    break;
                case "DALMEVIA Anywhere Backup":
                    SaveAnywherePlans();
                    break;
                case "AutoSync":
                    SaveSyncPlans();
                    break;
            }
        }

        /// <summary>
        /// Handles three older layouts in order. First it moves the whole shared
        /// CommonApplicationData folder, then the plan XML files in a Program Files instances
        /// folder, and then a second Program Files instances folder under another vendor path. Each
        /// later step runs even when an earlier one fails.
        /// </summary>
        private static void SavePlans()
        {
            try
            {
                // Starts with a backslash because it is appended straight onto special-folder
                // paths.
                string appPath = @"\Gartelix\AutoBackup";

                string oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                oldPath += appPath;

                // Target of every move below; all plans end up under this folder's instances
                // subfolder.
                string path = ConfigurationInfo.GetAppDataSubDir();

                string oldBackupPlan = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                oldBackupPlan = oldBackupPlan + appPath + @"\instances";

                string backupPlan = path + @"\instances";

                try
                {
                    if (Directory.Exists(oldPath))
                    {
                        // The copy runs before the delete, so if copyDirectory throws, the catch
                        // skips the delete and the old data stays in place.
                        copyDirectory(oldPath, path);
                        DirectoryInfo di = new DirectoryInfo(oldPath);
                        di.Delete(true);
                        DBG.INFO("update from Gartelix Autobackup 2.5.");
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR(e.ToString());
                }

                // The rules-file move below runs only when this instances folder exists.
                if (Directory.Exists(oldBackupPlan))
                {
                    try
                    {
                        string[] files = Directory.GetFiles(oldBackupPlan, "*.xml");
                        foreach (string file in files)
                        {
                            // Takes the last path segment as the file name. For
                            // "...\instances\daily.plan.xml", fileName is "daily.plan.xml",
                            // folderName is "daily", and targetFile is backupPlan +
                            // "\daily\daily.plan.xml". Each plan gets its own folder named by the
                            // text before the first dot.
                            string[] tokens = file.Split('\\', '/');
                            string fileName = tokens[tokens.Length - 1];
                            string[] file_tokens = fileName.Split('.');
                            string folderName = file_tokens[0];
                            string target = backupPlan + "\\" + folderName;
                            string targetFile = target + "\\" + fileName;

                            if (!Directory.Exists(target))
                            {
                                Directory.CreateDirectory(target);
                            }

                            // No overwrite flag is passed, so an existing target file throws. The
                            // catch then ends the whole loop, and the remaining files stay in the
                            // old folder.
                            File.Copy(file, targetFile);
                            File.Delete(file);
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.ERROR(e.ToString());
                    }

                    try
                    {
                        string oldRules = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        // The same rules file is checked again below. Whichever branch runs first
                        // moves it and removes the whole Galvilix folder, so the second finds
                        // nothing.
                        oldRules += @"\Galvilix\Gartelix\BackupRules.xml";

                        if (File.Exists(oldRules))
                        {
                            string backupRules = path + @"\BackupRules.xml";
                            // This throws when BackupRules.xml already exists in the new folder,
                            // leaving the old file and the Galvilix folder in place.
                            File.Copy(oldRules, backupRules);
                            File.Delete(oldRules);

                            string dirString = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                            dirString += @"\Galvilix";

                            if (Directory.Exists(dirString))
                            {
                                DirectoryInfo dir = new DirectoryInfo(dirString);
                                // Deletes the entire parent folder recursively, along with
                                // anything else still inside it.
                                dir.Delete(true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.ERROR(e.ToString());
                    }

                    // Logged whenever the old instances folder existed, whether or not the moves
                    // above succeeded.
                    DBG.INFO("update from Gartelix Autobackup 2.0.");
                }

                // A second legacy location, handled the same way: each XML file moves into its own
                // folder under instances.
                oldBackupPlan = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                oldBackupPlan = oldBackupPlan + @"\Galvilix\Gartelix\instances";

                if (Directory.Exists(oldBackupPlan))
                {
                    try
                    {
                        string[] files = Directory.GetFiles(oldBackupPlan, "*.xml");
                        foreach (string file in files)
                        {
                            string[] tokens = file.Split('\\', '/');
                            string fileName = tokens[tokens.Length - 1];
                            string[] file_tokens = fileName.Split('.');
                            string folderName = file_tokens[0];
                            string target = backupPlan + "\\" + folderName;
                            string targetFile = target + "\\" + fileName;

                            if (!Directory.Exists(target))
                            {
                                Directory.CreateDirectory(target);
                            }

                            // As above, a name clash throws and stops the rest of this loop.
                            File.Copy(file, targetFile);
                            File.Delete(file);
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.ERROR(e.ToString());
                    }

                    try
                    {
                        string oldRules = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        oldRules += @"\Galvilix\Gartelix\BackupRules.xml";

                        if (File.Exists(oldRules))
                        {
                            string backupRules = path + @"\BackupRules.xml";
                            File.Copy(oldRules, backupRules);
                            File.Delete(oldRules);

                            string dirString = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                            dirString += @"\Galvilix";

                            if (Directory.Exists(dirString))
                            {
                                DirectoryInfo dir = new DirectoryInfo(dirString);
                                dir.Delete(true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.ERROR(e.ToString());
                    }
                    // Logged whenever this older instances folder existed, whatever the outcome of
                    // the moves.
                    DBG.INFO("update from Gartelix Autobackup 1.0");
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }
        }

        /// <summary>
        /// Pulls from the roaming, then the shared, DALMEVIA folder into the same target. Copying
        /// overwrites, so the shared copy wins on a name clash.
        /// </summary>
        private static void SaveWDPlans()
        {
            try
            {
                // Both sources below are copied into this same folder.
                string path = ConfigurationInfo.GetAppDataSubDir();

                string appPath = @"\DALMEVIA\DALMEVIA Anywhere Backup";

                try
                {
                    string localPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string parentPath = localPath + @"\DALMEVIA";
                    localPath += appPath;

                    if (Directory.Exists(localPath))
                    {
                        // Recursive copy that overwrites files. The roaming source is deleted only
                        // after the copy completes.
                        copyDirectory(localPath, path);
                        DirectoryInfo di = new DirectoryInfo(localPath);
                        di.Delete(true);

                        DirectoryInfo parentDi = new DirectoryInfo(parentPath);
                        // Delete without recursion removes the DALMEVIA parent only when it is
                        // empty. Otherwise it throws after the data has moved, and the success
                        // line is not logged.
                        parentDi.Delete();

                        DBG.INFO("update from DALMEVIA Anywhere Backup 3.0");
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR(e.ToString());
                }

                try
                {
                    string sharedPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    string parentPath = sharedPath + @"\DALMEVIA";
                    sharedPath += appPath;

                    if (Directory.Exists(sharedPath))
                    {
                        // Runs after the roaming import, so its files replace any with the same
                        // names.
                        copyDirectory(sharedPath, path);
                        DirectoryInfo di = new DirectoryInfo(sharedPath);
                        di.Delete(true);

                        DirectoryInfo parentDi = new DirectoryInfo(parentPath);
                        parentDi.Delete();

                        DBG.INFO("update from DALMEVIA Anywhere Backup 2.5");
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR(e.ToString());
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }
        }

        /// <summary>
        /// Imports only the shared CommonApplicationData copy, not the roaming copy that
        /// SaveWDPlans also reads. The parent folder is then removed with the same empty-only rule.
        /// </summary>
        private static void SaveAnywherePlans()
        {
            try
            {
                string path = ConfigurationInfo.GetAppDataSubDir();

                string appPath = @"\DALMEVIA\DALMEVIA Anywhere Backup";

                try
                {
                    string sharedPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    string parentPath = sharedPath + @"\DALMEVIA";
                    sharedPath += appPath;

                    if (Directory.Exists(sharedPath))
                    {
                        // Copies into the AppData plus SubDir target with overwrite, then deletes
                        // the source recursively.
                        copyDirectory(sharedPath, path);
                        DirectoryInfo di = new DirectoryInfo(sharedPath);
                        di.Delete(true);

                        DirectoryInfo parentDi = new DirectoryInfo(parentPath);
                        parentDi.Delete();

                        DBG.INFO("update from DALMEVIA Anywhere Backup 2.5");
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR(e.ToString());
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }
        }

        /// <summary>
        /// Same copy-then-delete pattern for the shared Dalvetia folder.
        /// </summary>
        private static void SaveDalvetiaPlans()
        {
            try
            {
                string path = ConfigurationInfo.GetAppDataSubDir();

                string appPath = @"\Dalvetia\AutoBackup";
                try
                {
                    string oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    string parentPath = oldPath + @"\Dalvetia";
                    oldPath += appPath;

                    if (Directory.Exists(oldPath))
                    {
                        // Copies into the current target with overwrite, and deletes the source
                        // only after the copy succeeds.
                        copyDirectory(oldPath, path);
                        DirectoryInfo di = new DirectoryInfo(oldPath);
                        di.Delete(true);

                        DirectoryInfo parentDi = new DirectoryInfo(parentPath);
                        parentDi.Delete();

                        DBG.INFO("update from Dalvetia AutoBackup 2.5");
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR(e.ToString());
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }
        }

        /// <summary>
        /// Deletes the DALMEVIA folders without copying, so any plans in them are lost.
        /// </summary>
        private static void CleanupWDPlans()
        {
            try
            {
                string appPath = @"\DALMEVIA\DALMEVIA Anywhere Backup";

                try
                {
                    string oldPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string parentPath = oldPath + @"\DALMEVIA";
                    oldPath += appPath;

                    if (Directory.Exists(oldPath))
                    {
                        DirectoryInfo di = new DirectoryInfo(oldPath);
                        // Recursive delete with nothing copied out first.
                        di.Delete(true);

                        DirectoryInfo parentDi = new DirectoryInfo(parentPath);
                        parentDi.Delete();

                        // Logs the same message as the importing routine, even though no data was
                        // carried over.
                        DBG.INFO("update from DALMEVIA Anywhere Backup 3.0");
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR(e.ToString());
                }

                try
                {
                    string oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    string parentPath = oldPath + @"\DALMEVIA";
                    oldPath += appPath;

                    if (Directory.Exists(oldPath))
                    {
                        DirectoryInfo di = new DirectoryInfo(oldPath);
                        // The shared copy is removed the same way, whether or not the roaming copy
                        // existed.
                        di.Delete(true);

                        DirectoryInfo parentDi = new DirectoryInfo(parentPath);
                        parentDi.Delete();

                        DBG.INFO("update from DALMEVIA Anywhere Backup 2.5");
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR(e.ToString());
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }
        }

        /// <summary>
        /// Deletes the shared Dalvetia folder without copying.
        /// </summary>
        private static void CleanupDalvetiaPlans()
        {
            try
            {
                string appPath = @"\Dalvetia\AutoBackup";
                try
                {
                    string oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    string parentPath = oldPath + @"\Dalvetia";
                    oldPath += appPath;

                    if (Directory.Exists(oldPath))
                    {
                        DirectoryInfo di = new DirectoryInfo(oldPath);
                        // Recursive delete; the parent is removed afterwards only if it is then
                        // empty.
                        di.Delete(true);

                        DirectoryInfo parentDi = new DirectoryInfo(parentPath);
                        parentDi.Delete();

                        DBG.INFO("update from Dalvetia AutoBackup 2.5");
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR(e.ToString());
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }
        }

        /// <summary>
        /// Order matters: roaming Gartelix plans, then SavePlans, then partner editions only if
        /// instances still has no plan folders, then AutoBackupPro, then Program Files cleanup.
        /// </summary>
        private static void SavePremiumPlans()
        {
            // Computed outside the try blocks. GetAppDataSubDir catches its own errors, so path is
            // at worst an empty string.
            string path = ConfigurationInfo.GetAppDataSubDir();

            try
            {
                string appPath = @"\Gartelix\AutoBackup";
                string oldPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                oldPath += appPath;

                // The roaming copy of the vendor folder, separate from the shared copy that
                // SavePlans handles next.
                if (Directory.Exists(oldPath))
                {
                    copyDirectory(oldPath, path);
                    DirectoryInfo di = new DirectoryInfo(oldPath);
                    di.Delete(true);
                    DBG.INFO("update from Gartelix AutoBackup 3.5");
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }

            // Runs after the roaming import. copyDirectory overwrites, so a shared file with the
            // same name replaces the roaming one.
            SavePlans();

            try
            {
                string backupPath = path + @"\instances";

                if (!Directory.Exists(backupPath))
                {
                    // Created here so that GetDirectories below cannot fail on a missing folder.
                    // An empty folder counts as zero plans.
                    Directory.CreateDirectory(backupPath);
                }

                string[] planFolders = Directory.GetDirectories(backupPath);
                // DALMEVIA plans are imported only when no plan folder exists yet. Dalvetia plans
                // are imported only when DALMEVIA brought none either.
                if (planFolders.Length == 0)
                {
                    SaveWDPlans();
                    // Counted again after the import, so Dalvetia plans are only considered when
                    // the first import produced no plan folder.
                    planFolders = Directory.GetDirectories(backupPath);

                    if (planFolders.Length == 0)
                    {
                        SaveDalvetiaPlans();
                    }
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }

            try
            {
                string appPath = @"\Gartelix\AutoBackupPro";
                string oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Only the instances subfolder is copied, not the whole old application folder.
                string oldInstancesPath = oldPath + @"\Gartelix\AutoBackupPro\instances";

                string backupPath = path + @"\instances";

                if (!Directory.Exists(backupPath))
                {
                    // Ensured again because the earlier block may have failed before creating it.
                    Directory.CreateDirectory(backupPath);
                }

                oldPath += appPath;

                // The test checks the parent folder, but only instances is copied. If instances
                // does not exist, copyDirectory throws, the catch logs it, and neither the rules
                // file nor any folder is touched.
                if (Directory.Exists(oldPath))
                {
                    copyDirectory(oldInstancesPath, backupPath);

                    string backupRulesOld = oldPath + @"\BackupRules.xml";
                    string backupRulesNew = path + @"\BackupRules.xml";

                    // Copy overwrites a rules file that an earlier step brought, as the plans were
                    // overwritten above. It throws if the old rules file is missing, and the catch
                    // then skips deleting the old instances folder.
                    File.Copy(backupRulesOld, backupRulesNew, true);
                    File.Delete(backupRulesOld);

                    DirectoryInfo di = new DirectoryInfo(oldInstancesPath);
                    // Only the instances folder is removed here; the old parent folder stays.
                    di.Delete(true);

                    DBG.INFO("update from Gartelix AutoBackup Premium 2.5");
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }

            try
            {
                // Removes the Program Files folder entirely, unless SavePlans left plan XML files in
                // its instances folder.
                string appPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                appPath += @"\Gartelix\AutoBackup";
                string plansPath = appPath + @"\instances";

                // If the folder exists and instances is absent, or holds no XML files, the whole
                // folder is deleted. If SavePlans stopped partway and left "a.xml" behind, the
                // whole folder is kept.
                if (Directory.Exists(appPath) && (!Directory.Exists(plansPath) || Directory.GetFiles(plansPath, "*.xml").Length == 0))
                {
                    DirectoryInfo di = new DirectoryInfo(appPath);
                    di.Delete(true);

                    DBG.INFO("Clean up for update from 2.0");
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }
        }

        /// <summary>
        /// Forwards to SavePremiumPlans, so both application names migrate the same sources.
        /// </summary>
        private static void SaveProPlans()
        {
            SavePremiumPlans();
        }

        /// <summary>
        /// Moves the whole shared folder into the target with a single copyDirectory call, then
        /// deletes the source recursively only if the copy did not throw.
        /// </summary>
        private static void SaveSyncPlans()
        {
            try
            {
                string appPath = @"\Gartelix\AutoSync";

                string oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                oldPath += appPath;

                string path = ConfigurationInfo.GetAppDataSubDir();

                try
                {
                    if (Directory.Exists(oldPath))
                    {
                        copyDirectory(oldPath, path);
                        DirectoryInfo di = new DirectoryInfo(oldPath);
                        di.Delete(true);
                        DBG.INFO("update from Gartelix AutoSync 2.5.");
                    }
                }
                catch (Exception e)
                {
                    DBG.ERROR(e.ToString());
                }
            }
            catch (Exception e)
            {
                DBG.ERROR(e.ToString());
            }
        }

        /// <summary>
        /// Recursively copies Src into Dst, creating folders as needed and overwriting existing
        /// files. It never deletes Src; callers do that themselves. Src must exist or
        /// GetFileSystemEntries throws, and Dst must be non-empty or the last-character check
        /// throws.
        /// </summary>
        static void copyDirectory(string Src, string Dst)
        {
            string[] Files;

            // A trailing separator lets names be appended directly: "C:\New" becomes "C:\New\", so
            // a file "b.xml" lands at "C:\New\b.xml".
            if (Dst[Dst.Length - 1] != Path.DirectorySeparatorChar)
            {
                Dst += Path.DirectorySeparatorChar;
            }

            if (!Directory.Exists(Dst))
            {
                Directory.CreateDirectory(Dst);
            }

            // Returns files and subdirectories together; Directory.Exists tells them apart below.
            Files = Directory.GetFileSystemEntries(Src);

            foreach (string Element in Files)
            {
                // Sub directories

                if (Directory.Exists(Element))
                    copyDirectory(Element, Dst + Path.GetFileName(Element));
                // Files in directory
                else
                    File.Copy(Element, Dst + Path.GetFileName(Element), true);
            }
        }
    }
}
