/*
 * Run reads HKLM registry values to find which prerequisites are missing. It adds each one to
 * PrerequisitesToInstall, with a matching line at the same position in ErrorText, then sets
 * PrereqsMet when nothing is missing. The constructor creates the lists and Run only appends to
 * them, so calling Run twice repeats the entries.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Updater.Log;

namespace Updater.Prerequsites
{
    /// <summary>
    /// Checks the machine for what the assigned release needs. Every release needs the Visual C++
    /// 2015 x86 runtime; releases from 6.3 on also need .NET Framework 4.8.
    /// </summary>
    public class PrerequisiteChecker
    {
        /// <summary>
        /// A Release value at or above this counts as .NET Framework 4.8 being present.
        /// </summary>
        private const int DotNet48Release = 528040;
        private const string DotNetKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        private const string VCPlus2015Key = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
        private const string VCPlus2015Wow64Key = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";

        private string _assignedVersion;

        public PrerequisiteChecker(string assignedVersion)
        {
            _assignedVersion = assignedVersion;
            PrerequisitesToInstall = new List<Prerequisite>();
            ErrorText = new List<string>();
        }

        public bool PrereqsMet { get; private set; }
        public IList<Prerequisite> PrerequisitesToInstall { get; private set; }
        public IList<string> ErrorText { get; private set; }

        public bool Run()
        {
            // The runtime counts as present when either the native key or the WOW6432Node key has
            // Installed set to 1 or more.
            if (!(IsInstalled(VCPlus2015Key, "Installed", 1) || IsInstalled(VCPlus2015Wow64Key, "Installed", 1)))
            {
                PrerequisitesToInstall.Add(Prerequisite.VCPlus2015Runtime);
                ErrorText.Add("Microsoft Visual C++ 2015 Redistributable (x86) is not installed.");
            }

            if (new Version(_assignedVersion) >= new Version(6, 3) && !IsInstalled(DotNetKey, "Release", DotNet48Release))
            {
                PrerequisitesToInstall.Add(Prerequisite.DotNet48);
                ErrorText.Add("Microsoft .NET Framework 4.8 is not installed.");
            }

            PrereqsMet = PrerequisitesToInstall.Count == 0;
            Logger.Info("PrerequisiteChecker: version {0} needs {1} prerequisites", _assignedVersion, PrerequisitesToInstall.Count);
            return PrereqsMet;
        }

        /// <summary>
        /// True when the HKLM value is a number of at least minimum.
        /// </summary>
        private static bool IsInstalled(string keyName, string valueName, int minimum)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                object value = key == null ? null : key.GetValue(valueName);
                // A missing key, a missing value, or a value that is not a DWORD (such as a
                // string) all count as not installed.
                return value is int && (int)value >= minimum;
            }
        }
    }
}
