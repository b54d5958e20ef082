/*
 * Installs or updates a product from a manifest file path. Run reads and validates the manifest
 * and recreates the versioned install directory. It copies the running updater next to it,
 * extracts the base and optional brand zip packages, and adds shortcuts, pinned executables, the
 * uninstall registry entry and firewall rules. It then optionally launches the entry point and
 * cleans up older installs. Progress is reported to both InstallationProgress and RemoteStatus,
 * with _bytesCompleted and _totalBytes carried across both package extractions. Run returns 0 on
 * success and -1 on failed validation or any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ionic.Zip;
using Microsoft.Win32;
using Updater.Log;
using Updater.Clickonce;
using Updater.Manifest;
using Updater.Remoting;
using Updater.Shell;
using Updater.Utility;
using Updater.Prerequsites;
using System.IO;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Security;
using System.Diagnostics;
using System.Reflection;
using System.DirectoryServices.AccountManagement;
using System.ServiceModel;
using System.Collections;
using System.Linq.Expressions;

namespace Updater
{
    public class UpdateController
    {
        /// <summary>
        /// Holds the manifest's file path, not its text; ExtractPackages copies this file by name
        /// into the install directory.
        /// </summary>
        private string _manifestXml;
        /// <summary>
        /// Set by Run, and read by every private method, so none of them works before Run has
        /// parsed the manifest.
        /// </summary>
        private InstallationManifest _manifest;
        private bool _silent;
        private bool _launch;
        /// <summary>
        /// Decides the shortcut locations, the overwrite flag, and whether restart executables are
        /// copied back to the installed version.
        /// </summary>
        private bool _isUpdate;
        private bool _isClickOnceUpgrade;
        private InstallationProgress _installationProgress;
        private RemoteStatus _remoteStatus;
        /// <summary>
        /// Running byte count shared by both package extractions. ExtractPackages resets it before
        /// the base package, and the brand package continues from there.
        /// </summary>
        private long _bytesCompleted;
        private long _totalBytes;
        private string _manifestLocation;
        public UpdateController(string manifestXml, string manifestLocation, bool silent, bool launch, InstallationProgress installationProgress, RemoteStatus remoteStatus, bool isUpdate, bool isClickOnceUpgrade)
        {
            _manifestXml = manifestXml;
            _silent = silent;
            _launch = launch;
            _installationProgress = installationProgress;
            _isUpdate = isUpdate;
            _isClickOnceUpgrade = isClickOnceUpgrade;
            _remoteStatus = remoteStatus;
            _manifestLocation = manifestLocation;
        }

        /// <summary>
        /// Written into the uninstall registry entry. The caller sets it after construction,
        /// separately from the manifest location passed to the constructor.
        /// </summary>
        public string InitialManifestLocation { get; set; }

        public int Run(string sessionToken, string tsaIdentity, string expiryDateTime)
        {
            try
            {
                //Step 1: Finish initializing progress
                _installationProgress.UpdateOverallStatus(0, "Loading package information", "Reading file");
                InstallationManifestReader installationManifestReader = new InstallationManifestReader();
                _manifest = installationManifestReader.ReadFromXml(_manifestXml);
                // Set right after parsing, before any ManifestHelper call reads the manifest.
                _manifest.InstallLocation = _manifestLocation;
                Logger.Info("UpdateController:manifestLocation={0}", _manifestLocation);

                //Step 2: Validate packages
                _installationProgress.UpdateOverallStatus(10, "Load package information", "Validating package");
                // A failed validation returns -1 before any file is changed.
                if (!ManifestHelper.ValidatePackages(_manifest))
                {
                    Logger.Error("UpdateController: Failed to validate packages.");
                    return -1;
                }

                _installationProgress.UpdateOverallStatus(20, "Copy files", "Create directory");
                string installDirectory = ManifestHelper.InstallationDirectory(_manifest);
                // An existing folder for this version is removed, so extraction starts from an
                // empty directory and nothing from an earlier attempt survives.
                if (Directory.Exists(installDirectory))
                {
                    FileHelper.DeleteDirectory(installDirectory);
                }

                _installationProgress.UpdateOverallStatus(30, "Copy files", "Move updater.exe");
                string rootDirectory = ManifestHelper.InstallationRootDirectory(_manifest);
                // The updater is copied here and again into the install directory after
                // extraction, so the running copy overwrites any updater.exe that came out of the
                // packages.
                CopyThisExecutableToDirectory(rootDirectory);

                _installationProgress.UpdateOverallStatus(40, "Copy files", "Unzip packages");
                Directory.CreateDirectory(installDirectory);
                ExtractPackages( _installationProgress, _remoteStatus, installDirectory);
                CopyThisExecutableToDirectory(installDirectory);
                CopyRestartExecutableToDirectory(installDirectory, _isUpdate);


                _installationProgress.UpdateOverallStatus(50, "Shortcuts", "Creating");
                ShortcutLocation checkLocations;
                // Updates check the desktop and startup locations and new installs only the
                // desktop. A ClickOnce upgrade adds startup when an old startup shortcut is found.
                if (_isUpdate)
                {
                    checkLocations = ShortcutLocation.Desktop | ShortcutLocation.Startup;
                }
                else
                {
                    checkLocations = ShortcutLocation.Desktop;
                }

                bool overwrite = _isUpdate;
                string userName = string.Empty;
                IDictionary<ShortcutLocation, string> targetLocationDict = null;
                if (_isClickOnceUpgrade)
                {
                    // The comparison with QA is exact and case-sensitive.
                    bool isQa = _manifest.Description.Environment == "QA";
                    string publisher = ClickonceAddRemoveProgramHelper.FindPublisherName(isQa);
                    // Old shortcuts are collected before new ones are created. The same dictionary
                    // goes to DeleteOldClickonceShortcuts later, and it stays null outside a
                    // ClickOnce upgrade.
                    targetLocationDict = ShortcutHelper.FindClickonceShortcuts(ShortcutLocation.Desktop | ShortcutLocation.Startup, isQa, publisher, _manifest.Identity.Version.ToString());
                    if (targetLocationDict.Keys.Contains(ShortcutLocation.Startup))
                    {
                        checkLocations = checkLocations | ShortcutLocation.Startup;
                    }
                }


                ShortcutHelper.CreateShortcut(_manifest, checkLocations, overwrite, userName, _manifest.Description.HasBrandPackage);

                //Pin the executables to taskbar and start menu
                _installationProgress.UpdateOverallStatus(60, "Pinned applications", "Creating");
                string version = _manifest.Identity.Version.ToString();
                Logger.Info("UpdateController:rootDirectory={0} and installDirectory={1}", rootDirectory, installDirectory);
                // Called with false and the manifest, whereas the uninstall path passes true and
                // null.
                PinnedExecutableHelper.UpdatePinnedExecutables(rootDirectory, installDirectory, false, version, overwrite, _manifest);

                _installationProgress.UpdateOverallStatus(70, "Pinned applications", "Creating");

                _installationProgress.UpdateOverallStatus(80, "Registry", "Create uninstall");
                AddRemoveProgramHelper.CreateUninstallerRegistryEntry(_manifest, InitialManifestLocation, _isClickOnceUpgrade);
                
                // Computed by the same helper call as installDirectory.
                string workingDirectory = ManifestHelper.InstallationDirectory(_manifest);

                CleanupHelper.SetInstallationDetails(workingDirectory);

                Logger.Info("UpdateController:workingDirectory={0} and isClickOnceUpgrade={1}",workingDirectory, _isClickOnceUpgrade);

                if (_isClickOnceUpgrade)
                {
                    // The old ClickOnce install is removed only after the new uninstall entry has
                    // been written.
                    _installationProgress.UpdateOverallStatus(83, "Installation", "Removing clickonce install");

                    UninstallClickonce uninstallClickonce = new UninstallClickonce(_installationProgress);
                    uninstallClickonce.UninstallMinerexOne(_manifest.Description.Environment);
                    uninstallClickonce.CleanUpClickOnceCache();
                    uninstallClickonce.DeleteOldClickonceShortcuts(targetLocationDict);
                }
                try
                {
                    // For an administrator, the old rules are removed and then registered for the
                    // new directory. A failure is logged, and the install still counts as
                    // successful.
                    if (PrerequisiteUtility.IsAdminUser)
                    {
                        Logger.Info("Administrator User. Calling FirewallRules methods.");
                        FirewallRules.UnregisterFirewallRules();
                        FirewallRules.RegisterFirewallRules(installDirectory);
                    }
                    else
                    {
                        Logger.Warn("Business User. FirewallRules methods are Not called.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "UpdateController.Run");
                }

                if (_launch)
                {
                    _installationProgress.UpdateOverallStatus(90, "Installation", "Launching");
                    Launch(sessionToken, tsaIdentity, expiryDateTime);
                }
                else
                {
                    _installationProgress.UpdateOverallStatus(90, "Installation", "Clean up");
                }

                // Old installs are cleaned up after the launch, so the new program is already
                // started when older folders are removed.
                _installationProgress.UpdateOverallStatus(95, "Installation", "Clean up Old Install");
                CleanupHelper.CleanupOldInstall(workingDirectory);

                _installationProgress.UpdateOverallStatus(100, "Installation", "Complete");
                // Completion is reported only on the success path; the exception path returns -1
                // without this call.
                _remoteStatus.UpdateComplete(false, null, Logger.LogFile, null, _isClickOnceUpgrade);

                return 0;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in UpdateController.Run");
            }
            return -1;
        }
        /// <summary>
        /// Builds the command line with -AUTORESTART first, appending each optional value only when
        /// it is non-empty. For example, a token abc with no identity or expiry gives "
        /// -AUTORESTART -SESSIONTOKEN=TFSessionId=abc". Only the expiry value is wrapped in quotes.
        /// </summary>
        private void Launch(string sessionToken, string tsaIdentity, string expiryDateTime)
        {
            string entryPoint = ManifestHelper.InstallationEntryPoint(_manifest);
            string workingDirectory = ManifestHelper.InstallationDirectory(_manifest);
            string args = " -AUTORESTART";
            if(!string.IsNullOrEmpty(sessionToken))
            {
                args = args + " -SESSIONTOKEN=TFSessionId=" + sessionToken;
            }
            if(!string.IsNullOrEmpty(tsaIdentity))
            {
                args = args + " -TSAIDENTITY=" + tsaIdentity;
            }
            if(!string.IsNullOrEmpty(expiryDateTime))
            {
                // Expiry date and time for loki token in the formate "TFSessionTtl="25/Jul/2016:06:10:49 PM""
                args = args + " -EXPIRYDATETIME=TFSessionTtl=\"" + expiryDateTime + "\"";
            }
            Logger.Info("UpdateController:Launch with executable={0} and workingDirectory={1}", entryPoint, workingDirectory);

            // Shell execution is used, so the redirect flags must stay false: Process.Start
            // rejects redirection when UseShellExecute is true.
            ProcessStartInfo startInfo = new ProcessStartInfo(entryPoint)
                                            {
                                                WorkingDirectory = workingDirectory,
                                                UseShellExecute = true,
                                                RedirectStandardInput = false,
                                                RedirectStandardOutput = false,
                                                RedirectStandardError = false,
                                                Arguments = args
                                            };
            try
            {
                Process process = Process.Start(startInfo);
                // Waits at most 5000 ms for the new process to become idle. WaitForInputIdle
                // throws for a process without a message loop, and Process.Start can return null;
                // both cases end in the catch.
                process.WaitForInputIdle(5000);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in UpdateController.Launch");
            }
        }

        /// <summary>
        /// Copies the manifest into the target and points ManifestFile at the copy, then sizes the
        /// byte total. It extracts the base package into the directory and the brand package into
        /// its branding subfolder. Finally it overlays Environment\&lt;environment&gt; onto the
        /// root.
        /// </summary>
        private void ExtractPackages( InstallationProgress progress,
                                    RemoteStatus remoteStatus,
                                    string unzipDirectory)
        {
            string manifestFileName = Path.GetFileName(_manifestXml);
            string manifestFile = Path.Combine(unzipDirectory, manifestFileName);
            bool hasBrand = _manifest.Description.HasBrandPackage;
            Logger.Info("UpdateController:ExtractPackage: MoveManifest {0} to {1} and hasBrand={2}", _manifestXml, manifestFile, hasBrand);
            // File.Copy without overwrite throws if the target exists. Run has just recreated this
            // directory, so it is absent here.
            File.Copy(_manifestXml, manifestFile);
            _manifest.ManifestFile = manifestFile;

            _bytesCompleted = 0;
            // For example, a base of 300 bytes and a brand of 100 give a total of 400, and the
            // brand extraction then counts on from about 300.
            _totalBytes = _manifest.BasePackage.Size;
            if (hasBrand)
            {
                _totalBytes += _manifest.BrandPackage.Size;
            }
            progress.UpdateCurrentStatus(0, "Extracting base package");
            // The opening remote report is 0 of the total, with an empty package name.
            remoteStatus.UpdateProgressChanged(0, _totalBytes, "", 0, _manifest.Identity.Version);
            ExtractPackage(progress, remoteStatus, _manifest.BasePackage, unzipDirectory);

            if (hasBrand)
            {
                progress.UpdateCurrentStatus(0, "Extracting Brand package");
                string brandingDirectory = Path.Combine(unzipDirectory, Constants.BrandingDirectory);
                ExtractPackage(progress, remoteStatus, _manifest.BrandPackage, brandingDirectory);
            }

            //Environment specific file or folders should be copied last so that these settings were not
            //overwritten by the default settings.
            try
            {
                string environment = _manifest.Description.Environment;
                string environmentDirectory = Path.Combine(unzipDirectory, "Environment");
                // For environment QA the folder is <dir>\Environment\QA. A failure here is only
                // logged, leaving the install without the overlay.
                environmentDirectory = Path.Combine(environmentDirectory, environment);
                if (Directory.Exists(environmentDirectory))
                {
                    FileHelper.DirectoryCopy(environmentDirectory, unzipDirectory, true, true);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in UpdateController.ExtractPackages");
            }
        }

        /// <summary>
        /// Extracts every entry that resolves inside unzipDirectory, overwriting existing files,
        /// and reports progress roughly once for every hundredth of the entries.
        /// </summary>
        private void ExtractPackage(InstallationProgress progress, RemoteStatus remoteStatus, Package package, string unzipDirectory)
        {

            string file = ManifestHelper.PackageFileName(_manifest, package);

            using (ZipFile zipFile = new ZipFile(file))
            {
                int totalZipFiles = zipFile.Count;
                int counter = 0;
                // For example, 250 entries give a step of 2, so progress is reported 125 times and
                // ends at 100 percent. With 80 entries the step is 1 and every entry is reported.
                int currentIncrement = totalZipFiles > 100 ? totalZipFiles / 100 : 1;
                foreach (ZipEntry zipEntry in zipFile)
                {
                    if (IsEntryInsideDirectory(unzipDirectory, zipEntry.FileName))
                    {
                        Logger.Info("Extracting {0} to {1} from {2}", zipEntry.FileName, unzipDirectory, file);
                        zipEntry.Extract(unzipDirectory, ExtractExistingFileAction.OverwriteSilently);
                    }
                    else
                    {
                        Logger.Warn("Skipping {0} from {1} because it resolves outside {2}", zipEntry.FileName, file, unzipDirectory);
                    }
                    // Skipped entries still add their size and count toward the percentage, so the
                    // progress totals do not depend on which entries were written.
                    _bytesCompleted += zipEntry.UncompressedSize;
                    counter++;
                    if (counter % currentIncrement == 0)
                    {
                        var fileName = Path.GetFileName(zipEntry.FileName);
                        var percentComplete = (int)(((double)counter / totalZipFiles) * 100);
                        progress.UpdateCurrentStatus(percentComplete, fileName);

                        remoteStatus.UpdateProgressChanged(_bytesCompleted, _totalBytes, package.Name, percentComplete, _manifest.Identity.Version);
                    }
                }
            }
        }
        /// <summary>
        /// Both paths are resolved fully, and a single separator is appended so a prefix test
        /// cannot match a sibling. With C:\Inst, the entry ..\Inst2\a.dll becomes C:\Inst2\a.dll\
        /// and fails, while sub\a.dll gives C:\Inst\sub\a.dll\ and passes. A rooted entry name
        /// replaces the directory in Path.Combine and fails. The comparison ignores case.
        /// </summary>
        private static bool IsEntryInsideDirectory(string directory, string entryName)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string basePath = Path.GetFullPath(directory).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string targetPath = Path.GetFullPath(Path.Combine(directory, entryName)).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the entry assembly's file to updater.exe in the directory, creating the directory
        /// first. A null entry assembly skips the copy, and any copy failure is only logged.
        /// </summary>
        private void CopyThisExecutableToDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            string executableFilePath = Path.Combine(directory, "updater.exe");
            Assembly assembly = Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                string entryExe = assembly.Location;
                try
                {
                    Logger.Info("UpdateController:Copy exe {0} to {1}", entryExe, executableFilePath);
                    // Windows refuses to copy the running exe onto itself; Mono would empty it first.
                    if (string.Equals(Path.GetFullPath(entryExe), Path.GetFullPath(executableFilePath), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("The running executable is the copy's own target");
                    }
                    File.Copy(entryExe, executableFilePath, true);
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Failed to copy {0} to {1}", entryExe, executableFilePath);
                }
            }
        }

        private void CopyRestartExecutableToDirectory(string directory, bool isUpdate)
        {
            if (isUpdate)
            {
                try
                {
                    var installerVersion = _manifest.Identity.Version.ToString();
                    var installedVersionLocation = string.Empty;
                    //Below case is covered- When installer version is >=6.3.0.0 and installed version is <6.3.0.0 
                    // copy and rename updated restart.exe to older restart.exe ie Minerex.Financial.SmartOne.Restart.exe
                    Version t1installedVersion = AddRemoveProgramHelper.getInstalledVersion(ref installedVersionLocation);
                    var t1installerVersion = new Version(installerVersion);
                    if (t1installedVersion < new Version(6, 3, 0, 0) && t1installerVersion >= new Version(6, 3, 0, 0))
                    {
                        var restartUpdatedName = Path.Combine(directory, Constants.latestRestartExecutable);
                        if (!string.IsNullOrEmpty(installedVersionLocation))
                        {
                            var restartOldexistName = Path.Combine(installedVersionLocation, Constants.oldRestartExecutable);
                            try
                            {
                                Logger.Info("CopyRestartExecutableToDirectory:Copying restart executable from {0} to {1}", restartUpdatedName, restartOldexistName);
                                File.Copy(restartUpdatedName, restartOldexistName, true);
                            }
                            catch (Exception e)
                            {
                                Logger.Warn(e, "Failed to copy restart executable from {0} to {1}", restartUpdatedName, restartOldexistName);
                            }

                            try
                            {
                                // All dependent files share one try, so the first failing copy
                                // stops the rest, and the warning names that file's paths.
                                foreach (var file in Constants.RestartExeDependentFiles)
                                {
                                    restartUpdatedName = Path.Combine(directory, file);
                                    restartOldexistName = Path.Combine(installedVersionLocation, file);
                                    File.Copy(restartUpdatedName, restartOldexistName, true);
                                    Logger.Info("CopyRestartExecutableToDirectory:Copied file from {0} to {1}", restartUpdatedName, restartOldexistName);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Warn(e, "Failed to copy restart dependent file from {0} to {1}", restartUpdatedName, restartOldexistName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Also catches version parsing failures, so a bad version string leaves the
                    // update itself running.
                    Logger.Error(ex, "Error occurred at CopyRestartExecutableToDirectory().");
                }
            }
        }
    }
}
