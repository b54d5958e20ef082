/*
 * Removes an installed product whose details are recorded under a product name. Run first reads
 * the install and root directories, publisher, product, display name and version through
 * AddRemoveProgramHelper, then works through a fixed sequence, reporting percentages as it goes:
 * confirm with the user unless silent, optionally kill processes started from the install
 * directory, remove shortcuts, firewall rules, pinned executables and registry keys, and, when
 * deletion is requested, delete sibling version folders and call DeleteCache. DeleteCache picks
 * its folder names by comparing the recorded version with 6.2. DeleteDirectory prunes a tree while
 * sparing subfolders with a given name. Exceptions are logged, and Run returns 0 on every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Updater.Log;
using Updater.Utility;
using Updater.Prerequsites;
using Updater.Shell;
using System.Collections;
using Updater.Manifest;
using Ionic.Zip;


namespace Updater
{
    /// <summary>
    /// Uninstalls packages.
    /// </summary>
    public class UninstallController
    {
        /// <summary>
        /// Key for every AddRemoveProgramHelper lookup and for removing the uninstall registry
        /// entry.
        /// </summary>
        private string _productName;
        /// <summary>
        /// When true, the confirmation dialog is skipped.
        /// </summary>
        private bool _silent;
        /// <summary>
        /// When true, processes found running from the install directory are killed; otherwise they
        /// are only looked up and then disposed.
        /// </summary>
        private bool _killRunning;
        private InstallationProgress _installationProgress;
        /// <summary>
        /// When false, the run stops after the registry cleanup, leaving sibling folders, per-user
        /// caches and Program Files folders in place.
        /// </summary>
        private bool _deleteInstall;

        /// <summary>
        /// Initializes a new instance of the <see cref="UninstallController"/> class.
        /// </summary>
        /// <param name="productName">Product name to uninstall.</param>
        /// <param name="installationProgress">Installation progress.</param>
        /// <param name="silent">If true, it is on silent mode.</param>
        /// <param name="killRunning">If true, it will kill running processes.</param>
        public UninstallController(string productName, InstallationProgress installationProgress, bool silent, bool killRunning, bool deleteInstall)
        {
            _silent = silent;
            _productName = productName;
            _installationProgress = installationProgress;
            _killRunning = killRunning;
            _deleteInstall = deleteInstall;
        }
        /// <summary>
        /// Runs uninstaller.
        /// </summary>
        /// <returns>Result.</returns>
        public int Run()
        {
            try
            {
                // Progress goes 0, 10, 20, 30 and 40, with 50 only when files are deleted, and
                // reaches 100 only if every step finishes without an exception.
                _installationProgress.UpdateOverallStatus(0, "Initializing", "Reading package");

                // All six values are read before any cleanup step runs, so the steps after
                // RemoveUninstallerRegistryEntry still work from these copies.
                string installDirectory = AddRemoveProgramHelper.CurrentInstallDirectory(_productName);
                string rootDirectory = AddRemoveProgramHelper.InstallationRootDirectory(_productName);
                string publisher = AddRemoveProgramHelper.CurrentPublisher(_productName);
                string product = AddRemoveProgramHelper.CurrentProduct(_productName);
                string displayName = AddRemoveProgramHelper.CurrentDisplayName(_productName);
                string version = AddRemoveProgramHelper.CurrentDisplayVersion(_productName);

                // A No answer ends the run before anything is changed, returning 0 just as the
                // completed path does.
                if (!_silent)
                {
                    if (MessageBox.Show(String.Format("Are you sure you want to remove {0}?", displayName), "Remove",
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    {
                        return 0;
                    }
                }

                _installationProgress.UpdateOverallStatus(10, "Kill running processes", "Searching");

                Logger.Info("UninstallController: Searching for running executables from {0}.", installDirectory);
                // The lookup happens whether or not killing is enabled, which is why the list is
                // disposed unconditionally below.
                IList<Process> processes = RunningProcessHelper.FindRunningProcessFromDirectory(installDirectory);
                if (_killRunning)
                {
                    foreach (Process process in processes)
                    {
                        try
                        {
                            Logger.Info("UninstallController: Trying to kill {0}.", process.ProcessName);
                            // A failure is logged for that process and the loop moves on, so one
                            // process that cannot be ended does not stop the uninstall. Kill does
                            // not wait for the process to exit.
                            process.Kill();
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn(ex, "UninstallController: Failed to kill {0}", process.ProcessName);
                        }
                    }
                }
                // Every Process object from the lookup is disposed, killed or not, to release its
                // handle.
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
                _installationProgress.PercentCompleteChanged(20);

                _installationProgress.UpdateOverallStatus(20, "Uninstall", "Shortcuts");

                // Only .exe files directly inside the install directory are considered, not those
                // in its subfolders. A missing directory only logs a warning and the run
                // continues.
                if (Directory.Exists(installDirectory))
                {
                    IList<string> files = Directory.GetFiles(installDirectory, "*.exe");

                    Logger.Info("UninstallController: Removing Shortcuts");
                    foreach (string file in files)
                    {
                        ShortcutHelper.RemoveShortcutsForExecutables(files, ShortcutLocation.Desktop | ShortcutLocation.Startup, publisher, product, version);
                    }
                }
                else
                {
                    Logger.Warn("installDirectory {0} does not exist", installDirectory);
                }

                // Firewall cleanup runs only for an administrator. Any exception it throws is
                // caught here, so the remaining steps still run.
                try
                {
                    if (PrerequisiteUtility.IsAdminUser)
                    {
                        Logger.Info("Administrator User. Calling FirewallRules methods.");
                        FirewallRules.UnregisterFirewallRules();
                    }
                    else
                    {
                        Logger.Warn("Business User. FirewallRules methods are Not called.");
                    }
                }
                catch(Exception ex)
                {
                    Logger.Error(ex, "UninstallController.Run");
                }

                _installationProgress.UpdateOverallStatus(30, "Uninstall", "Pinned Executables");
                Logger.Info("UninstallController: Removing Pinned Executables:rootDirectory={0} and installDirectory={1}", rootDirectory, installDirectory);
                // Called with true and no manifest, whereas UpdateController's install path passes
                // false and its manifest.
                PinnedExecutableHelper.UpdatePinnedExecutables(rootDirectory, installDirectory, true, version, false, null);

                _installationProgress.UpdateOverallStatus(40, "Uninstall", "Directories");
                // The uninstall entry and the protocol handler key are removed even when
                // _deleteInstall is false.
                AddRemoveProgramHelper.RemoveUninstallerRegistryEntry(_productName);
                AddRemoveProgramHelper.SafeDeleteProtocolHandleRegKey(Constants.ProtocolHandleKeyRoot, Constants.ProtocolHandleKeyName);

                //Step 3: Delete installation directory and it's content.
                //Directory one level up installDirectory should be deleted because it belongs to certain version.
                if (_deleteInstall)
                {
                    // The targets are sibling folders of the install directory. For example, with
                    // an install directory of C:\Apps\Prod-6.3 and a product name of Prod, the
                    // folders in C:\Apps such as Prod-6.1 and Prod-6.3 are deleted, including the
                    // current one.
                    DirectoryInfo parentDirectory = Directory.GetParent(installDirectory);

                    if (Directory.Exists(parentDirectory.FullName))
                    {
                        var directories = Directory.GetDirectories(parentDirectory.FullName);

                        _installationProgress.UpdateOverallStatus(50, "Uninstall", "Directories");

                        Logger.Info("Looking for directores that start with {0} or {1} to delete.", product, Constants.PackageDirectory);
                        foreach (var directory in directories)
                        {
                            var dirName = Path.GetFileName(directory);
                            // Both sides are lowercased, so the prefix test ignores case. Because
                            // of the else if, a folder matching both prefixes is deleted only
                            // once.
                            if (dirName.ToLower().StartsWith(product.ToLower()))
                            {
                                Logger.Info("Deleting {0}.", directory);
                                FileHelper.DeleteDirectory(directory);
                            }
                            else if (dirName.ToLower().StartsWith(Constants.PackageDirectory.ToLower()))
                            {
                                Logger.Info("Deleting {0}.", directory);
                                FileHelper.DeleteDirectory(directory);
                            }
                        }
                    }
                    else
                    {
                        Logger.Warn("parentDirectory.FullName {0} does not exist", parentDirectory.FullName);
                    }

                    // Runs even when the parent directory was missing. DeleteCache catches its own
                    // exceptions, so control always returns here.
                    DeleteCache(installDirectory, version);
                }

                _installationProgress.PercentCompleteChanged(100);
            }
            catch (Exception ex)
            {
                // An exception skips every remaining step and the 100 percent report. It is
                // logged, and the method still falls through to return 0.
                Logger.Error(ex, "UninstallController");
            }

            return 0;
        }

        /// <summary>
        /// Removes leftovers outside the install directory: matching folders under the local app
        /// data product folder, files beside the install directory, the local RDC folder, the
        /// roaming product folders, and empty Program Files and Start Menu folders. The version
        /// string chooses between the older and newer folder names. A single catch covers the whole
        /// body, so the first failure skips every later step.
        /// </summary>
        private static void DeleteCache(string installDirectory,string version)
        {
            try {
                // Names for the substring match below when the version is under 6.2. The next
                // block replaces them with the newer list for 6.2 or higher.
                var minerexCalleriaDirectories = new List<string>()
                                                {
                                                        "sharedrdc",
                                                        "Minerex ONE 5.0",
                                                        "Minerex ONE 5.0 Bralero"
                                                    };
                var isTOUpgrade = false;
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                //Get all the directories from System Ent.
                string minerexCalleriaLocalDirectory = Path.Combine(localAppData, Constants.MinerexCalleriaDirectoryNameBefore6Dot2);
                // If the base local folder is missing, the empty array makes the match step do
                // nothing.
                string[] localDirs = Directory.Exists(minerexCalleriaLocalDirectory)
                    ? Directory.GetDirectories(minerexCalleriaLocalDirectory)
                    : new string[0];

                if (new Version(version) >= new Version(6, 2, 0, 0))
                {
                    isTOUpgrade = true;
                }
                if (isTOUpgrade)
                {
                    minerexCalleriaDirectories = new List<string>()
                                        {
                                                "sharedrdc",
                                                "Minerex ONE",
                                                "Minerex ONE Bralero"
                                            };
                }

                if (localDirs.Length > 0)
                {
                    // Matching is a case-insensitive substring test on the full path. So "Minerex
                    // ONE" also selects "Minerex ONE Bralero" and any other folder whose path
                    // contains one of the names.
                    var directories =
                        localDirs.Where(
                            directory =>
                            minerexCalleriaDirectories.Any(
                                folder => directory.ToUpperInvariant().Contains(folder.ToUpperInvariant())))
                            .ToList();
                    foreach (var directory in directories)
                    {
                        // Folders ending in either product directory constant are pruned with
                        // DeleteDirectory, which keeps any Install subfolder. Every other matching
                        // folder is deleted with all its contents.
                        if (directory.EndsWith(Constants.MinerexOneDirectoryNameBefore6Dot2) || directory.EndsWith(Constants.MinerexOneDirectoryNameAfter6Dot2))
                        {
                            DeleteDirectory(directory, "Install");
                        }
                        else
                        {
                            Logger.Info("Deleting directory - " + directory);
                            Directory.Delete(directory, true);
                        }
                    }
                }
                // Only files directly in the parent folder are deleted; its subfolders are left
                // alone.
                var parentInstallationDirectory = Directory.GetParent(installDirectory).FullName;

                //Delete other directory contents for example shortcuts

                if (Directory.Exists(parentInstallationDirectory))
                {

                    var patInstallfiles = Directory.GetFiles(parentInstallationDirectory);
                    foreach (var t1stlayerfile in patInstallfiles)
                    {
                        // The check is a case-insensitive suffix test, so a file named
                        // Tool_updater.exe is also kept.
                        if (t1stlayerfile.EndsWith("updater.exe", StringComparison.InvariantCultureIgnoreCase))
                        {
                            Logger.Info("Not deleting updater.exe-" + t1stlayerfile);
                        }
                        else
                        {
                            Logger.Info("Deleting file - " + t1stlayerfile);
                            File.Delete(t1stlayerfile);
                        }
                    }
                }


                //Delete rdc -local App data
                var rdcDirectory = Path.Combine(localAppData, Constants.RDCDirectoryName);
                // The folder is deleted recursively. A locked file throws, and the catch then
                // skips all the remaining steps.
                if (Directory.Exists(rdcDirectory))
                {
                    Logger.Info("Deleting rdcdirectory - "+rdcDirectory);
                    Directory.Delete(rdcDirectory, true);
                }

                //Delete roaming - minerex one and minerex one bralero
                var roamingMinerexOnedirectory =
               Path.Combine(roamingAppData, Constants.MinerexOneDirectoryNameBefore6Dot2);
                var roamingMinerexOneBralerodirectory =
               Path.Combine(roamingAppData, "Minerex ONE 5.0 Bralero");
                // For 6.2 or higher, both roaming paths switch to the newer folder names.
                if (isTOUpgrade)
                {
                    roamingMinerexOnedirectory =
               Path.Combine(roamingAppData, Constants.MinerexOneDirectoryNameAfter6Dot2);
                    roamingMinerexOneBralerodirectory =
                   Path.Combine(roamingAppData,"Minerex ONE Bralero");
                }

                if (Directory.Exists(roamingMinerexOnedirectory))
                {
                    Logger.Info("Deleting roamingMinerexOnedirectory - " + roamingMinerexOnedirectory);
                    Directory.Delete(roamingMinerexOnedirectory, true);
                }
                if (Directory.Exists(roamingMinerexOneBralerodirectory))
                {
                    Logger.Info("Deleting roaming MinerexOne Bralero directory - " + roamingMinerexOneBralerodirectory);
                    Directory.Delete(roamingMinerexOneBralerodirectory, true);
                }

                //Delete Program Files -Minerex ONE Data
                var pfMinerexOneDataDirectory =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                             Constants.MinerexCalleriaDirectoryNameAfter6Dot2);
                // Program Files folders are deleted only when they hold no files and no
                // subfolders, and with recursive false. The newer path is checked for 6.2 or
                // higher, and the older one otherwise.
                if (isTOUpgrade)
                {
                    if (Directory.Exists(pfMinerexOneDataDirectory) && Directory.GetDirectories(pfMinerexOneDataDirectory).Length == 0 &&
                    Directory.GetFiles(pfMinerexOneDataDirectory).Length == 0)
                    {
                        Logger.Info("Deleting Program Files-Minerex ONE Data directory - " + pfMinerexOneDataDirectory);
                        Directory.Delete(pfMinerexOneDataDirectory, false);
                    }
                }
                else
                {
                    //Delete Program Files -Minerex Calleria
                    var rootDirectory =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                 Constants.MinerexCalleriaDirectoryNameBefore6Dot2);
                    if (Directory.Exists(rootDirectory) && Directory.GetDirectories(rootDirectory).Length == 0 &&
                        Directory.GetFiles(rootDirectory).Length == 0)
                    {
                        Logger.Info("Deleting Program Files-Minerex Calleria directory - " + rootDirectory);
                        Directory.Delete(rootDirectory, false);
                    }
                }

                //Delete Start Menu Program -Minerex Calleria
                var programDirectory =
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                if (Directory.Exists(programDirectory))
                {
                    if (isTOUpgrade)
                    {
                        var startMenuTO = programDirectory;
                        // From 6.2 the product's shortcuts lie directly in the Start Menu Programs
                        // folder: they are deleted, and that system folder itself stays.
                        if (Directory.Exists(startMenuTO))
                        {
                            var startMenuFiles = Directory.GetFiles(startMenuTO);
                            foreach (var shortCutFile in startMenuFiles)
                            {
                                // Contains is case-sensitive and tests the whole path, so only
                                // names with that exact casing match.
                                if (shortCutFile.Contains("Minerex ONE"))
                                {
                                    Logger.Info("Deleting file - " + shortCutFile);
                                    File.Delete(shortCutFile);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Below 6.2 the shortcuts sit in their own Start Menu folder, which is
                        // removed only when it is already empty.
                        var tRRootDirectory =
                        Path.Combine(programDirectory,
                                     Constants.MinerexCalleriaDirectoryNameBefore6Dot2);
                        if (Directory.Exists(tRRootDirectory) && Directory.GetDirectories(tRRootDirectory).Length == 0 &&
                            Directory.GetFiles(tRRootDirectory).Length == 0)
                        {
                            Logger.Info("Deleting Start Menu Program -Minerex Calleria directory - " + tRRootDirectory);
                            Directory.Delete(tRRootDirectory, false);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures are only logged, so Run carries on after this method returns.
                Logger.Error(exception, "Exception in UninstallController.DeleteCache");
            }
        }

        /// <summary>
        /// Walks depth first, deleting subfolders whose path does not end with excludedDirectory,
        /// ignoring case. The top directory itself is never deleted. For example, in X with
        /// Install, Logs and Temp\Cache, Install is untouched, Logs loses only its files, and Cache
        /// and then the emptied Temp are removed. A folder named Reinstall also ends with Install
        /// and is kept.
        /// </summary>
        private static void DeleteDirectory(string directory, string excludedDirectory)
        {
            var subdirs = Directory.GetDirectories(directory);
            // A folder without subfolders returns at once. Whether it is deleted is decided by the
            // caller's empty-folder check.
            if (subdirs.Length == 0) return;
            foreach (var subdir in subdirs)
            {
                if (!subdir.EndsWith(excludedDirectory, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Recursion runs first so nested excluded folders are spared, and a parent
                    // that still holds one is kept.
                    DeleteDirectory(subdir, excludedDirectory);
                    //Delete log files inside logs directory
                    if (subdir.EndsWith("\\Logs"))
                    {
                        var logFiles = Directory.GetFiles(subdir);
                        foreach (var logfile in logFiles)
                        {
                            Logger.Info("Deleting Logfile - " + logfile);
                            File.Delete(logfile);

                        }
                    }
                    else if (Directory.GetDirectories(subdir).Length == 0)
                    {
                        Logger.Info("Deleting MinerexOne sub directory - " + subdir);
                        Directory.Delete(subdir, true);
                    }
                }
            }
        }
    }
}
