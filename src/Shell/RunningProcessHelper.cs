/*
 * Lists the processes in the caller's Windows session whose main executable lies under a given
 * folder. GetProcessesForSession filters all processes down to the current session and disposes
 * the rest; FindRunningProcessFromDirectory then keeps those whose main-module path starts with
 * the folder and disposes every other Process it examined. The caller owns the returned Process
 * objects and must dispose them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Linq;

namespace Updater.Shell
{
    public class RunningProcessHelper
    {
        /// <summary>
        /// Returns an empty list when the folder does not exist. Example: "C:\App" and "C:\App\"
        /// both become "C:\App\", so C:\App\bin\x.exe matches while C:\Apps\x.exe does not.
        /// </summary>
        public static IList<Process> FindRunningProcessFromDirectory(string directory)
        {
            IList<Process> foundProcesses = new List<Process>();

            if (!Directory.Exists(directory))
                return foundProcesses;

            string folder = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (Process p in GetProcessesForSession())
            {
                // Reading MainModule throws for processes the caller cannot inspect, such as
                // elevated ones or ones that have already exited; those are skipped.
                try
                {
                    // The match is a case-insensitive prefix test on the folder with its
                    // separator, so sibling folders that share the prefix do not match.
                    if (p.MainModule.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                        foundProcesses.Add(p);
                }
                catch (Exception)
                {
                    continue;
                }
                finally
                {
                    // The finally runs on both the continue path and the normal path, so each
                    // non-matching process is disposed exactly once and matches stay alive for the
                    // caller.
                    if (!foundProcesses.Contains(p))
                        p.Dispose();
                }
            }

            return foundProcesses;
        }

        private static IList<Process> GetProcessesForSession()
        {
            int sessionId;
            using (Process myProcess = Process.GetCurrentProcess())
            {
                sessionId = myProcess.SessionId;
            }

            // SessionId is read on every process here, and those outside the caller's session are
            // disposed at once, leaving only session processes to examine.
            List<Process> processes = new List<Process>(Process.GetProcesses());
            List<Process> sessionProcesses = processes.Where(p => p.SessionId == sessionId).ToList();
            processes.Except(sessionProcesses).ToList().ForEach(p => p.Dispose());
            return sessionProcesses;
        }
    }
}
