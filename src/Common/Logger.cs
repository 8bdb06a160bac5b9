/*
 * Appends timestamped lines to the one log file chosen by InitLogAtPath; until that is called,
 * every message is dropped. One lock covers both the path change and each append, so lines written
 * from several threads of this process never interleave.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BrilaLix.hyperDroid.Common
{
    public static class Logger
    {
        private static readonly object sLock = new object();
        private static string sLogPath;
        private static string sTag = "";
        /// <summary>
        /// Read once at type load; it goes into every line together with the thread's managed id,
        /// as pid:thread.
        /// </summary>
        private static readonly int sPid = Process.GetCurrentProcess().Id;

        public static void InitLogAtPath(string filePath, string tag)
        {
            lock (sLock)
            {
                sLogPath = filePath;
                sTag = tag;
            }
        }

        public static void Info(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public static void Debug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        // Text is formatted only when arguments are given: many callers log JSON or other text holding '{'.
        private static void Write(string level, string format, object[] args)
        {
            string text = (args != null && args.Length > 0) ? string.Format(format, args) : format;
            lock (sLock)
            {
                if (sLogPath == null)
                {
                    return;
                }
                // Each line is one open, append and close of the file, in the form date time.ms
                // tag pid:thread LEVEL text.
                File.AppendAllText(sLogPath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}:{3} {4} {5}{6}", DateTime.Now, sTag,
                    sPid, Thread.CurrentThread.ManagedThreadId, level, text, Environment.NewLine));
            }
        }
    }
}
