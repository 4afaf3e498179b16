/*
 * Runs the built exe as a separate mono process against a throwaway home folder and checks what
 * each command-line switch does to files, the on-disk registry, running processes and the daily
 * log. Each test gets a fresh instance, and so a fresh temp folder, because xUnit builds a new
 * class instance per test. Run points HOME, the XDG folders and MONO_REGISTRY_PATH into that
 * folder, so the exe's application data, logs and registry land there. Folders Mono maps outside
 * temp are recorded with Track, and Dispose deletes them along with temp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraveDor.Tests
{
    /// <summary>
    /// Starts the built DraveDor.exe as the installer does, under mono with MONO_IOMAP=all, with
    /// HOME and the registry in a temporary folder.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Resolved once for the whole class. If FindExe reaches the file-system root without
        /// finding the project file, dir becomes null and type initialization fails for every test.
        /// </summary>
        static readonly string builtExe = FindExe();
        readonly string temp = Directory.CreateTempSubdirectory("dravedor").FullName;
        // Folders made outside temp, where Mono puts CommonApplicationData and ProgramFiles.
        readonly List<string> created = new List<string>();

        string Home => Path.Combine(temp, "home");
        string AppData => Path.Combine(Home, ".config");

        public void Dispose()
        {
            // Append returns a new sequence, so temp is deleted last without being added to
            // created. The Exists check skips folders a test never made or the exe already
            // removed.
            foreach (string dir in created.Append(temp))
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        /// <summary>
        /// Walks up from the test output folder to the first ancestor holding src/DraveDor.csproj,
        /// then points at that project's Debug net48 build output.
        /// </summary>
        static string FindExe()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "DraveDor.csproj")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "src", "bin", "Debug", "net48", "DraveDor.exe");
        }

        /// <summary>
        /// Passing null for arg starts the exe with no arguments, and a null exe runs the built
        /// copy. Blocks until the process exits and returns its exit code.
        /// </summary>
        int Run(string arg, string exe = null, string configHome = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono") { UseShellExecute = false };
            start.ArgumentList.Add(exe ?? builtExe);
            if (arg != null)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["HOME"] = Home;
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(temp, "registry");
            // Mono takes ApplicationData from XDG_CONFIG_HOME, so overriding configHome moves
            // where the exe looks for its per-user settings.
            start.Environment["XDG_CONFIG_HOME"] = configHome ?? AppData;
            start.Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Returns dir unchanged so a test can register and use the path in one expression.
        /// </summary>
        string Track(string dir)
        {
            created.Add(dir);
            return dir;
        }

        /// <summary>
        /// Creates any missing parent folders and overwrites an existing file. The default text
        /// "plan" is what the migration test reads back to tell an original plan from a
        /// replacement.
        /// </summary>
        static string Put(string path, string text = "plan")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        string LogDir => Path.Combine(Home, ".local", "share", "temp", "logs");

        string TodaysLog()
        {
            DateTime now = DateTime.Now;
            // Month and day are not zero-padded; for example, day 5 of month 3 gives "-3-5.log".
            // The exe must name its log the same way.
            return Path.Combine(LogDir, $"DraveDor.exe.log-{now.Year}-{now.Month}-{now.Day}.log");
        }

        // A copy of the exe with its own settings, as another edition ships it.
        string ExeWith(string settings)
        {
            // The copy always goes to temp/bin, so a test can call this at most once, because
            // File.Copy throws if the file already exists.
            string exe = Path.Combine(Directory.CreateDirectory(Path.Combine(temp, "bin")).FullName, "DraveDor.exe");
            File.Copy(builtExe, exe);
            // The exe reads appSettings from the .config file beside it, so the copy sees only the
            // keys passed in here.
            File.WriteAllText(exe + ".config", "<configuration><appSettings>" + settings + "</appSettings></configuration>");
            return exe;
        }

        const string Premium = "<add key=\"AppName\" value=\"AutoBackupPremium\" /><add key=\"SubDir\" value=\"\\Gartelix\\AutoBackupPremium\" />";

        Process Sleep(string name)
        {
            string copy = Path.Combine(temp, name);
            // The new process is named after the copy's file name, so each sleeper is told apart
            // by name alone. The argument 60 keeps it alive long enough for the test.
            File.Copy("/bin/sleep", copy);
            return Process.Start(copy, "60");
        }

        [Fact]
        public void KillEndsOnlyTheNamedProcesses()
        {
            Process named = Sleep("AutoBackup"), other = Sleep("OtherApp");
            try
            {
                Assert.Equal(0, Run("--k"));
                Assert.True(named.WaitForExit(5000));
                Assert.False(other.HasExited);
                Assert.Contains("Quit Gartelix AutoBackup processes.", File.ReadAllText(TodaysLog()));
            }
            finally
            {
                // Kills both sleepers, so neither outlives the test when an assertion fails.
                named.Kill();
                other.Kill();
            }
        }

        [Fact]
        public void RemoveDeletesTheSubDirInEveryAccountAndAnEmptyParent()
        {
            string root = Path.Combine(temp, "Documents and Settings");
            string mine = Path.Combine(root, "me", "Application Data"), theirs = Path.Combine(root, "other", "Application Data");
            // Passed as XDG_CONFIG_HOME so the exe's per-user folder is "me" under root. The test
            // expects the exe to find the sibling account "other" from this path.
            string xpAppData = temp + @"\Documents and Settings\me\Application Data";
            Put(Path.Combine(mine, "Gartelix/AutoBackup/instances/Plan1/Plan1.xml"));
            Put(Path.Combine(theirs, "Gartelix/AutoBackup/instances/Plan2/Plan2.xml"));
            string unrelated = Put(Path.Combine(theirs, "Unrelated/keep.txt"));

            // The first run expects the whole vendor folder in "me" to go, because it held only
            // the sub folder. In "other", only the sub folder must go, and unrelated files there
            // must stay.
            Assert.Equal(0, Run("--r", configHome: xpAppData));
            Assert.False(Directory.Exists(Path.Combine(mine, "Gartelix")));
            Assert.False(Directory.Exists(Path.Combine(theirs, "Gartelix/AutoBackup")));
            Assert.True(File.Exists(unrelated));

            // A parent that holds another subfolder stays.
            Put(Path.Combine(mine, "Gartelix/AutoBackup/instances/Plan1/Plan1.xml"));
            Directory.CreateDirectory(Path.Combine(mine, "Gartelix/AutoSync"));
            Assert.Equal(0, Run("--r", configHome: xpAppData));
            Assert.False(Directory.Exists(Path.Combine(mine, "Gartelix/AutoBackup")));
            Assert.True(Directory.Exists(Path.Combine(mine, "Gartelix/AutoSync")));

            // Without the SubDir setting, nothing is removed.
            string userFile = Put(Path.Combine(AppData, "Other/user.txt"));
            // This copy has AppName but no SubDir, so the expected outcome is that the run removes
            // nothing under AppData.
            Assert.Equal(0, Run("--r", ExeWith("<add key=\"AppName\" value=\"AutoBackup\" />")));
            Assert.True(File.Exists(userFile));
        }

        [Fact]
        [System.Runtime.Versioning.SupportedOSPlatform("linux")]
        public void SurveyStartsTheRegisteredAddress()
        {
            string ran = Path.Combine(temp, "ran");
            string script = Put(Path.Combine(temp, "survey.sh"), $"#!/bin/sh\ntouch '{ran}'\n");
            // Read and execute for the owner are the least the exe needs to start the script
            // directly.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // Writes the value in Mono's on-disk registry layout, under the temp registry path
            // that Run sets.
            string values = Put(Path.Combine(temp, "registry/Users/.default/software/gartelix/autobackup/values.xml"),
                $"<values><value name=\"UninstallUrl\" type=\"string\">{script}</value></values>");

            Assert.Equal(0, Run("--l"));
            // The started script runs apart from the exe, so the test polls for its marker file
            // for up to 5 seconds instead of checking right after exit.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(ran), 5000));

            // With no value, nothing is started.
            File.Delete(ran);
            File.Delete(values);
            Assert.Equal(0, Run("--l"));
            // A fixed wait, because no marker is expected. Anything started would have about a
            // second to show up.
            Thread.Sleep(1000);
            Assert.False(File.Exists(ran));
        }

        [Fact]
        public void NoArgumentOrAnotherWordChangesNothing()
        {
            Put(Path.Combine(AppData, "Gartelix/AutoBackup/instances/Plan1/Plan1.xml"));
            // A sorted listing of every entry under AppData, so two snapshots compare equal only
            // if no file or folder was added, removed or renamed.
            Func<string> tree = () => string.Join("\n", Directory.GetFileSystemEntries(AppData, "*", SearchOption.AllDirectories).Order());
            string before = tree();

            Assert.Equal(0, Run(null));
            Assert.Equal(0, Run("--x"));
            Assert.Equal(before, tree());
        }

        [Fact]
        public void EveryRunAppendsItsLinesToTodaysLog()
        {
            Run(null);
            Run(null);
            // Two runs with no argument should give two exception lines. A single line would mean
            // the second run overwrote the log instead of appending.
            Assert.Equal(2, File.ReadAllLines(TodaysLog()).Count(line => line.Contains("IndexOutOfRangeException")));
        }

        [Fact]
        public void LogsSevenDaysOldAreDeletedBeforeTheRun()
        {
            // old.log is 8 days old and recent.log 6, so only the first crosses the seven-day
            // cutoff. old.txt is also 8 days old but must stay, because only .log files are
            // cleaned.
            string old = Put(Path.Combine(LogDir, "old.log")), recent = Put(Path.Combine(LogDir, "recent.log"));
            string notLog = Put(Path.Combine(LogDir, "old.txt"));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-6));
            File.SetLastWriteTime(notLog, DateTime.Now.AddDays(-8));

            Run(null);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(notLog));
        }

        [Fact]
        public void MigrateMovesThePlansOfOlderInstalls()
        {
            string instances = Path.Combine(AppData, "Gartelix/AutoBackup/instances");
            // The three sources are the shared-data folder, a Program Files folder and a second
            // root folder. The last two hold flat PlanN.xml files, yet each plan is expected to
            // arrive as instances/PlanN/PlanN.xml.
            string shared = Put(Track("/usr/share/Gartelix") + "/AutoBackup/instances/Plan1/Plan1.xml");
            string programFiles = Put(Track("/Gartelix") + "/AutoBackup/instances/Plan2.xml");
            string programFiles2 = Put(Track("/Galvilix") + "/Gartelix/instances/Plan3.xml");

            Assert.Equal(0, Run("--m"));
            foreach (string plan in new[] { "Plan1", "Plan2", "Plan3" })
            {
                Assert.True(File.Exists(Path.Combine(instances, plan, plan + ".xml")), plan);
            }
            Assert.False(File.Exists(shared));
            Assert.False(File.Exists(programFiles));
            Assert.False(File.Exists(programFiles2));

            // A plan already in the target is not overwritten, and its source stays.
            Put(programFiles, "newer");
            Assert.Equal(0, Run("--m"));
            Assert.Equal("plan", File.ReadAllText(Path.Combine(instances, "Plan2/Plan2.xml")));
            Assert.True(File.Exists(programFiles));
        }

        [Fact]
        public void PremiumImportsPartnerPlansOnlyIntoAnEmptyInstancesFolder()
        {
            string exe = ExeWith(Premium);
            string instances = Path.Combine(AppData, "Gartelix/AutoBackupPremium/instances");
            // Two partner folders: the first partner's plans are expected to be imported, the
            // second's left alone.
            string wd = Put(Track("/usr/share/DALMEVIA") + "/DALMEVIA Anywhere Backup/instances/WD1/WD1.xml");
            string dalvetia = Put(Track("/usr/share/Dalvetia") + "/AutoBackup/instances/DV1/DV1.xml");

            Assert.Equal(0, Run("--m", exe));
            Assert.True(File.Exists(Path.Combine(instances, "WD1/WD1.xml")));
            Assert.True(File.Exists(dalvetia));
            Assert.False(Directory.Exists(Path.Combine(instances, "DV1")));

            // With a plan folder already in instances, neither partner's plans are imported.
            Directory.Delete(Path.Combine(instances, "WD1"), true);
            Directory.CreateDirectory(Path.Combine(instances, "Mine"));
            Put(wd);
            Assert.Equal(0, Run("--m", exe));
            Assert.True(File.Exists(wd));
            Assert.True(File.Exists(dalvetia));
            // Only "Mine" remains, which confirms that the recreated partner plan was not imported
            // into a non-empty folder.
            Assert.Single(Directory.GetDirectories(instances));
        }

        [Fact]
        public void PremiumMovesProPlansOverOlderRulesAndKeepsUnmovedProgramFilesPlans()
        {
            string instances = Path.Combine(AppData, "Gartelix/AutoBackupPremium/instances");
            string rules = Put(Path.Combine(AppData, "Gartelix/AutoBackupPremium/BackupRules.xml"), "rules");
            Put(Path.Combine(instances, "Plan1/Plan1.xml"));
            // Plan1 already exists in the target, so this older flat Plan1.xml has nowhere to
            // move.
            string programFiles = Put(Track("/Gartelix") + "/AutoBackup/instances/Plan1.xml", "older");
            string pro = Track("/usr/share/Gartelix") + "/AutoBackupPro";
            Put(pro + "/BackupRules.xml", "pro rules");
            Put(pro + "/instances/Pro1/Pro1.xml");

            Assert.Equal(0, Run("--m", ExeWith(Premium)));
            // A plan that could not move stays in Program Files.
            Assert.True(File.Exists(programFiles));
            Assert.True(File.Exists(Path.Combine(instances, "Pro1/Pro1.xml")));
            Assert.False(Directory.Exists(pro + "/instances"));
            // The target's own rules file, which held "rules", is expected to be replaced by the
            // one from the Pro folder.
            Assert.Equal("pro rules", File.ReadAllText(rules));
        }
    }
}
