using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Updater.Log
{
    /// <summary>
    /// Appends lines to one text file. Every write takes the same lock, so threads do not
    /// interleave. Nothing is written before Initialize, and a failed write is dropped, so logging
    /// never stops an install.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static string LogFile { get; private set; }

        public static void Initialize(string directory, string file, CommandLineSwitches commandLineSwitches)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(directory);
                LogFile = Path.Combine(directory, file);
            }
        }

        /// <summary>
        /// Each product generation keeps its install log in its own folder under
        /// LocalApplicationData: before 6.2, before 6.3, and from 6.3 on.
        /// </summary>
        public static void CheckVersionAndSwitchLogDirectory(string version, CommandLineSwitches commandLineSwitches)
        {
            Version v = new Version(version);
            string directory = Constants.InstallLogDirectory;
            if (v < new Version(6, 2))
            {
                directory = Constants.T1LogDirectoryBefore6Dot2;
            }
            else if (v < new Version(6, 3))
            {
                directory = Constants.T1LogDirectoryAfter6Dot2;
            }

            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), directory);
            Info("Switching log to {0} for version {1}", path, version);
            Initialize(path, Constants.LogFile, commandLineSwitches);
        }

        public static void Info(string format, params object[] args)
        {
            Write("INFO", null, format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            Write("WARN", null, format, args);
        }

        public static void Warn(Exception exception, string format, params object[] args)
        {
            Write("WARN", exception, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", null, format, args);
        }

        public static void Error(Exception exception, string format, params object[] args)
        {
            Write("ERROR", exception, format, args);
        }

        /// <summary>
        /// Copies the text of a file, such as a manifest, into the log.
        /// </summary>
        public static void WriteFile(string path)
        {
            try
            {
                Info("Content of {0}:" + Environment.NewLine + "{1}", path, File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Warn(e, "Could not copy {0} into the log", path);
            }
        }

        private static void Write(string level, Exception exception, string format, object[] args)
        {
            string message = format;
            if (args != null && args.Length > 0)
            {
                try
                {
                    message = string.Format(CultureInfo.InvariantCulture, format, args);
                }
                catch (FormatException)
                {
                    message = format + " " + string.Join(" ", args);
                }
            }
            if (exception != null)
            {
                message = message + Environment.NewLine + exception;
            }

            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}",
                DateTime.Now, level, Thread.CurrentThread.ManagedThreadId, message);
            lock (_lock)
            {
                if (LogFile == null)
                {
                    return;
                }
                try
                {
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // A log that cannot be written must not stop the install.
                }
            }
        }
    }
}
