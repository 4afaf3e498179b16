/*
 * Writes timestamped, level-tagged lines through System.Diagnostics.Trace into a dated log file.
 * AddListener should run first: it prepares the log folder under LocalApplicationData, prunes old
 * logs and registers an appending file listener. ERROR, WARNING, INFO and VERBOSE all pass through
 * Emit, which switches on AutoFlush on its first call and writes one line per call to every
 * registered trace listener. Each method catches its own exceptions, so logging failures never
 * reach the caller.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace DraveDor
{
    public class DBG
    {
        /// <summary>
        /// The first Emit clears this flag, so AutoFlush is set once per process.
        /// </summary>
        private static bool isFirstCall = true;

        public static void AddListener
        (
            string fileName
        )
        {
            try
            {
                string logDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                logDir += @"\temp\logs";

                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // Pruning runs on every AddListener call, before today's file is opened for
                // writing.
                CleanUpLogs(logDir);
                string fileNm = CurrentLogFileName(fileName);
                string logPath = logDir + @"\" + fileNm;

                // Opening in append mode means repeated runs on the same day add to one file. The
                // listener owns the writer and keeps it open for the life of the process.
                StreamWriter writer = new StreamWriter(logPath, true );
                TextWriterTraceListener textWriterTraceListener = new TextWriterTraceListener(writer);
                Trace.Listeners.Add(textWriterTraceListener);
            }
            catch
            {
            }
        }

        public static void ERROR(
            string error
        )
        {
            Emit(TraceLevel.Error, error);
        }

        public static void WARNING(
            string warning
        )
        {
            Emit(TraceLevel.Warning, warning);
        }

        public static void INFO(
            string info
        )
        {
            Emit(TraceLevel.Info, info);
        }

        public static void VERBOSE(
            string verbose
        )
        {
            Emit(TraceLevel.Verbose, verbose);
        }

        private static void Emit(
            TraceLevel level,
            string s
        )
        {
            try
            {
                if (isFirstCall)
                {
                    // Without AutoFlush the StreamWriter buffers its output, and lines could stay
                    // unwritten if the process ends before the listeners are flushed.
                    Trace.AutoFlush = true;
                    isFirstCall = false;
                }

                // Each line holds DateTime.Now in the current culture's default format, then the
                // level name such as "Error" or "Info", then the message.
                Trace.WriteLine(string.Format("{0} {1} {2}", DateTime.Now, level, s));
            }
            catch
            {
            }
        }

        private static void CleanUpLogs
        (
            string logDir
        )
        {
            try
            {
                string[] logs = Directory.GetFiles(logDir, "*.log");

                foreach (string log in logs)
                {
                    DateTime dt = File.GetLastWriteTime(log);
                    DateTime expiry = dt.Add( TimeSpan.FromDays( 7 ) );
                    // A file last written 8 days ago has its expiry one day in the past, so
                    // CompareTo returns -1 and the file is deleted. A file written 2 days ago
                    // expires in 5 days, so CompareTo returns 1 and the file is kept. Files are
                    // therefore removed once they are 7 or more days old.
                    if (expiry.CompareTo( DateTime.Now ) < 1)
                    {
                        File.Delete(log);
                    }
                }
            }
            catch
            {
            }
        }

        private static string CurrentLogFileName
        (
            string fileName
        )
        {
            try
            {
                DateTime now = DateTime.Now;
                StringBuilder sb = new StringBuilder();
                // Month and day are not zero padded. With "DraveDor.exe.log", month 3 and day 5
                // give "DraveDor.exe.log-<year>-3-5.log".
                sb.AppendFormat("{0}-{1}-{2}-{3}.log", fileName, now.Year, now.Month, now.Day);
                return sb.ToString();
            }
            catch
            {
                // If formatting fails, the plain name is used with no date, so every run would
                // share that one file.
                return fileName;
            }
        }
    }
}
