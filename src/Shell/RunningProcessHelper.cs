using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Linq;

namespace Updater.Shell
{
    /// <summary>
    /// Finds processes whose main module lives under a given folder, looking only at processes in
    /// the caller's own session.
    /// </summary>
    public class RunningProcessHelper
    {
        public static IList<Process> FindRunningProcessFromDirectory(string directory)
        {
            IList<Process> foundProcesses = new List<Process>();

            if (!Directory.Exists(directory))
                return foundProcesses;

            // A missing folder yields an empty list rather than an error. Processes whose main
            // module cannot be read are skipped silently.
            foreach (Process p in GetProcessesForSession())
            {
                try
                {
                    // The match is a case-insensitive prefix test, so a folder path with no
                    // trailing separator also matches sibling folders that share the prefix.
                    if (p.MainModule.FileName.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
                        foundProcesses.Add(p);
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return foundProcesses;
        }

        private static IList<Process> GetProcessesForSession()
        {
            // Filtering by the current session leaves out processes that other signed-in users run
            // from the same folder.
            Process myProcess = Process.GetCurrentProcess();
            int sessionId = myProcess.SessionId;

            return new List<Process>(Process.GetProcesses()).Where(p => p.SessionId == sessionId).ToList();
        }
    }
}
