using IWshRuntimeLibrary;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using Updater.Log;
using Updater.Manifest;
using Updater.Win32;

namespace Updater.Shell
{
    /// <summary>
    /// All members are static. Only shortcuts whose target contains one of the two root directory
    /// names are ever changed.
    /// </summary>
    public class PinnedExecutableHelper
    {
        // Windows Taskbar Path
        const string windowsTaskbarPath = @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar";

        // Windows start menu path
        const string windowsStartMenuPath = @"Microsoft\Internet Explorer\Quick Launch\User Pinned\StartMenu";

        private const string oldRootDirectoryName = "Minerex ONE";

        private const string newRootDirectoryName = "MELTANO Wealth";

        /// <summary>
        /// Providing access to low level Win32 executing function
        /// </summary>
        /// <param name="format">Formatted  string </param>
        /// <returns>Executed value that  would be returned by Win32 function</returns>
        [DllImport("msvcrt.dll")]
        public static extern int system(string format);

        /// <summary>
        /// CharSet.Auto binds the Unicode entry points on Windows NT, which matches the
        /// StringBuilder buffer used with LoadString.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true,
    CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr LoadLibrary(string lpLibFileName);

        [DllImport("user32.dll", SetLastError = true,
    CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern int LoadString(IntPtr hInstance, uint wID,
               StringBuilder lpBuffer, int nBufferMax);

        /// <summary>
        /// Update the executables pinned into Taskbar, Startmenu and Desktop with the paths given in parameters.
        /// </summary>
        /// <param name="installationRoot">Root of the installation eg: c:\Users\<user>\AppData\Local\Programs</param>
        /// <param name="installDirectory">New installation directory eg: c:\Users\<user>\AppData\Local</param>
        /// <param name="deleteAll">Should the pinned applications be removed.</param>
        /// <param name="version">product version</param>
        /// <param name="manifest">Installation Manifest</param>
        public static void UpdatePinnedExecutables(string installationRoot, string installDirectory, bool deleteAll, string version, bool isUpdate, InstallationManifest manifest = null)
        {
            try
            {
                // If our OS is not at least Windows 7 we don't support pinning yet
                if (Environment.OSVersion.Version < new Version(6, 1))
                {
                    Logger.Info("UpdatePinnedExecutables: Found OS {0}, doesn't support pinning.", Environment.OSVersion.Version);
                    return;
                }

                string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Start menu pins pass no isUpdate, so their links are saved in place and never
                // overwritten by the start menu copy.
                InternalUpdatePinnedExecutables(System.IO.Path.Combine(applicationData, windowsStartMenuPath), installationRoot, installDirectory, deleteAll, true, true, manifest);

                // updating programs menu with new icon.
                var programsMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                if (Directory.Exists(programsMenuPath))
                {
                    string programMenuPath;
                    if (new Version(version) >= new Version(6, 2, 0, 0))
                    {
                        programMenuPath = programsMenuPath;
                    }
                    else
                    {
                        // program shortcuts can be placed directly into the directory or in a
                        // subdirectory, so check for both.
                        programMenuPath = System.IO.Path.Combine(programsMenuPath, Constants.MinerexCalleriaDirectoryNameBefore6Dot2);
                    }

                    // The same folder is scanned twice: once with the taskbar verb IDs and once
                    // with the start menu verb IDs, so both kinds of pin are removed. With
                    // deleteLink false, the shortcut files themselves are kept. When updating,
                    // each link is rewritten once per pass.
                    InternalUpdatePinnedExecutables(programMenuPath, installationRoot, installDirectory, deleteAll, false, false, manifest);
                    InternalUpdatePinnedExecutables(programMenuPath, installationRoot, installDirectory, deleteAll, true, false, manifest);
                }

                // updating taskbar with new icon if any carried out.
                InternalUpdatePinnedExecutables(System.IO.Path.Combine(applicationData, windowsTaskbarPath), installationRoot, installDirectory, deleteAll, false, true, manifest, isUpdate);

                // Updating Desktop with new icon if any carried out.
                InternalUpdatePinnedExecutables(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), installationRoot, installDirectory, deleteAll, false, true, manifest, isUpdate);
                // The startup folder is handled the same way as the desktop.
                InternalUpdatePinnedExecutables(Environment.GetFolderPath(Environment.SpecialFolder.Startup), installationRoot, installDirectory, deleteAll, false, true, manifest, isUpdate);

                RefreshIconCache();
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so pin handling never fails the install or
                // update.
                Logger.Error(ex, "Exception UpdatePinnedExecutables {0} {1} {2}", installationRoot, installDirectory, deleteAll);
            }
        }

        private static void InternalUpdatePinnedExecutables(string pinnedAppPath, string installationRoot, string installDirectory, bool deleteAll, bool startMenu, bool deleteLink, InstallationManifest manifest, bool isUpdate = false)
        {
            // Get application data folder (AppData\Roaming)
            string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // A missing folder is normal, for example when nothing was ever pinned, and is not an
            // error.
            if (!System.IO.Directory.Exists(pinnedAppPath))
            {
                Logger.Info("UpdatePinnedExecutables: Pinned app directory {0} doesn't exist.", pinnedAppPath);
                return;
            }
            else
            {
                Logger.Info("UpdatePinnedExecutables: ApplicationDatPath={0} PinnedAppPath={1} ", applicationData, pinnedAppPath);
            }

            //Contents of Pinned applications is referenced to .shellink file,
            //Hence shortcut path of the application should be retrieved.
            //Reading all the .shellink path from Taskbar,startmenu and desktop folder and updates the path with new workingfolder
            ShellLink[] shellLinks = GetShelllnkFilesFromDirectory(pinnedAppPath);
            var binFolderPath = installDirectory;

            foreach (ShellLink shortcut in shellLinks)
            {
                try
                {
                    // Shortcuts that don't point into either root directory are left untouched.
                    if (!IsValidShortcutTarget(shortcut))
                    {
                        continue;
                    }
                    Logger.Info("UpdatePinnedExecutables: Checking Pin {0}", shortcut.ShortCutFile);


                    if (deleteAll)
                    {
                        try
                        {
                            Logger.Info("UpdatePinnedExecutables: Deleting shortcut: '{0}'", shortcut.ShortCutFile);
                            if (startMenu)
                            {
                                // Both the target and the .lnk file are unpinned. A path that
                                // doesn't exist just makes PinUnpin return false, so one missing
                                // path doesn't stop the other.
                                PinUnpinStartMenu(shortcut.Target, false);
                                PinUnpinStartMenu(shortcut.ShortCutFile, false);
                            }
                            else
                            {
                                PinUnpinTaskbar(shortcut.Target, false);
                                PinUnpinTaskbar(shortcut.ShortCutFile, false);
                            }
                            // The link object is disposed before its file is deleted and is not
                            // used again after this branch.
                            shortcut.Dispose();
                            if (deleteLink)
                            {
                                File.Delete(shortcut.ShortCutFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one shortcut is logged, and the loop continues with the
                            // rest.
                            Logger.Warn(ex, "UpdatePinnedExecutables: Failed to delete shortcut: '{0}'", shortcut.ShortCutFile);
                        }
                    }
                    else
                    {
                        UpdateLink(shortcut, binFolderPath, manifest, isUpdate);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "UpdatePinnedExecutables: shortcut failed: {0}", shortcut.Target);
                }
            }

            // Both operands are plain bools, so the non-short-circuit & gives the same result as
            // &&. Legacy removal runs only on update passes that aren't start menu passes.
            if (!startMenu & isUpdate)
            {
                //Remove 5.9 pinned executable from taskbar which doesnt match the
                //naming convention of 5.9.x.x.appref-ms hence added the patch.
                Remove5Dot9PinnedExecutableDuringUpgrade(pinnedAppPath);
            }
        }

        /// <summary>
        /// This method matches the shortcut objects comparing to the target
        /// </summary>
        /// <param name="shortcut">ShellLink object containing execution targetpath, icon path and working directory</param>
        public static bool IsValidShortcutTarget(ShellLink shortcut)
        {
            return shortcut != null && IsValidTarget(shortcut.Target, shortcut.ShortCutFile);
        }

        /// <summary>
        /// This method matches the shortcut objects comparing to the target
        /// </summary>
        /// <param name="shortcut">LnkFile object containing execution targetpath, icon path and working directory</param>
        public static bool IsValidLnkTarget(LnkFile shortcut)
        {
            return shortcut != null && IsValidTarget(shortcut.Target, shortcut.ShortCutFile);
        }

        /// <summary>
        /// Checks whether the shortcut file targets to the Minerex eikon/workspace.
        /// </summary>
        public static bool IsValidTarget(string target, string shortCutFile)
        {
            bool result = false;
            // A shortcut is handled only if its own file exists and its target contains either
            // root directory name. Contains is an ordinal, case-sensitive substring test.
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(shortCutFile))
            {
                return false;
            }
            if (!File.Exists(shortCutFile))
            {
                return false;
            }
            if (target.Contains(oldRootDirectoryName))
            {
                result = true;
            }
            if (target.Contains(newRootDirectoryName))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// This method gets all the shell link from the given directory, by reading all the .lnk files in that directory and resolving it to shelllink
        /// </summary>
        public static ShellLink[] GetShelllnkFilesFromDirectory(string directory, bool startmenu = false, bool taskbar = false)
        {

            // Starts as an empty array, so a missing or unreadable directory yields no links
            // instead of null.
            ShellLink[] result = new ShellLink[] { };
            try
            {
                // A .lnk file that can't be parsed is logged and dropped, and the rest of the
                // directory is still read.
                Func<FileInfo, ShellLink> resolveLink = (FileInfo file) =>
                {
                    try
                    {
                        Logger.Info("PinnedExecutableHelper: Found pinned application: " + file);
                        return new ShellLink(file.FullName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "PinnedExecutableHelper: File '{0}' could not be converted into a valid ShellLink", file.FullName);
                        return null;
                    }
                };
                if (resolveLink != null)
                {
                    // Only *.lnk files directly in the folder are read; subfolders are not
                    // searched.
                    result = new DirectoryInfo(directory).GetFiles("*.lnk").Select(file => resolveLink(file)).Where(link => link != null).ToArray();
                }
                else
                {
                    Logger.Info("The resolve link is null during processing shell links for the directory {0}.", directory);
                }

            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "exception occurred at GetShelllnkFilesFromDirectory with message {0}", ex.Message);

            }
            return result;
        }


        public static LnkFile[] GetlnkFilesFromDirectory(string directory)
        {
            // Unlike GetShelllnkFilesFromDirectory, this lets exceptions from a missing or
            // unreadable directory reach the caller.
            string[] filePaths = Directory.GetFiles(directory, "*.lnk");

            var resolvedFiles = new System.Collections.Generic.List<LnkFile>();

            foreach (var item in filePaths)
            {
                try
                {

                    WshShell shell = new WshShell(); //Create a new WshShell Interface
                    // CreateShortcut on an existing path loads that shortcut. Nothing is written
                    // unless Save is called, and here it never is.
                    IWshShortcut link = (IWshShortcut)shell.CreateShortcut(item);

                    var file = new LnkFile();
                    file.ShortCutFile = link.FullName;
                    file.Target = link.TargetPath;
                    file.WorkingDirectory = link.WorkingDirectory;
                    // Links without a working directory are skipped, even when their target is
                    // valid.
                    if (!string.IsNullOrEmpty(file.Target) && !string.IsNullOrEmpty(file.WorkingDirectory) && IsValidLnkTarget(file))
                    {
                        resolvedFiles.Add(file);
                    }


                }
                catch (Exception ex)
                {

                    Logger.Warn(ex, "PinnedExecutableHelper: File '{0}' could not be converted into a valid WshShortcut", item);
                }
            }

            return resolvedFiles.ToArray();
        }

        private static void Remove5Dot9PinnedExecutableDuringUpgrade(string pinnedAppPath)
        {
            try
            {
                //pinnedAppPath taskbar path
                string[] taskbarPaths = Directory.GetFiles(pinnedAppPath, "*.appref-ms");
                foreach (string path in taskbarPaths)
                {
                    if (Path.GetFileName(path).Contains("Minerex ONE 5.0"))
                    {
                        // The file is unpinned before it is deleted, because PinUnpin returns
                        // false for a path that no longer exists. Only the first matching file is
                        // handled, because of the break. The name match is case-sensitive.
                        PinUnpinTaskbar(path, false);
                        File.Delete(path);
                        Logger.Info("Pinned executable: task bar shortcut was removed for 5.9 from {0} during upgrade", path);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "PinnedExecutableHelper: Remove5Dot9PinnedExecutableDuringUpgrade() failed to remove shortcut for 5.9 at {0}", pinnedAppPath);
            }
        }

        /// <summary>
        /// Refresh the icon cache after our updates.
        /// </summary>
        private static void RefreshIconCache()
        {
            try
            {
                // Refresh icon cache.
                system("ie4uinit.exe -show");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RefreshIconCache: failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Updates the .Lnk file (the reference file for pinned applications)
        /// </summary>
        /// <param name="shortcut">ShortCut constructed from .Lnk file</param>
        /// <param name="newAppPath">New Shortcut path</param>
        private static void UpdateLink(ShellLink shortcut, string newAppPath, InstallationManifest manifest, bool isUpdate)
        {
            Logger.Info("UpdateLink: Processing shortcut '{0}'", shortcut.ShortCutFile);

            // Environment variables such as %LOCALAPPDATA% are expanded, so the logged and deleted
            // path is concrete.
            var oldShortcutPath = Environment.ExpandEnvironmentVariables(shortcut.Target);
            Logger.Info("UpdateLink: Old shortcut target: '{0}'", oldShortcutPath);

            // Neither the manifest nor its name is checked for null. If either is null, the line
            // above or Path.Combine throws outside UpdateLink's try block, and the per-shortcut
            // catch in InternalUpdatePinnedExecutables logs it and moves on to the next shortcut.
            var exeName = manifest.BasePackage?.AssemblyIdentity?.Name;
            var newShortcutPath = Path.Combine(newAppPath, exeName);
            Logger.Info("UpdateLink: New shortcut target: '{0}'", newShortcutPath);

            shortcut.WorkingDirectory = newAppPath;
            shortcut.Target = newShortcutPath;

            if (!File.Exists(newShortcutPath))
            {
                shortcut.Dispose();
                try
                {
                    Logger.Info("UpdateLink: New target doesn't exist, deleting old shortcut: '{0}'", shortcut.ShortCutFile);
                    File.Delete(shortcut.ShortCutFile);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "UpdateLink: failed deleting old shortcut: '{0}'", shortcut.ShortCutFile);
                }
                return;
            }

            Logger.Info("UpdateLink: Old iconPath is: '{0}' and IconIndex is '{1}'", shortcut.IconPath, shortcut.IconIndex);
            try
            {
                // If the icon path part of new shortcut pinned app is not using the version of our apps we update it to our new shortcuts

                // Example: If our CN3 shortcut is as below:
                // c:\Users\<user>\AppData\local\apps\2.0\Data\73GC8PKG.GWI\5D8C9YWR.00C\Frit..tion_4fd82a5c775f07da_0008.0007_d9e58b26ee7234c3\Minerex.exe
                // Then we want to update the iconPath to:
                // c:\Users\<user>\AppData\local\apps\2.0\Data\73GC8PKG.GWI\5D8C9YWR.00C\Frit..tion_4fd82a5c775f07da_0008.0007_021ae0f0d7b18e35\Minerex.exe

                Version version;
                // The icon is replaced when its file is missing or doesn't lie under newAppPath,
                // compared case-insensitively. For example, an icon at C:\old\app.exe with
                // newAppPath C:\new is replaced, while C:\NEW\Branding\app.ico is kept.
                if (!File.Exists(shortcut.IconPath) || shortcut.IconPath.IndexOf(newAppPath, 0, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // icon in application directory
                    var iconPath = Path.Combine(newAppPath, exeName);

                    // The branded icon is expected at <new target dir>\Branding\app.ico. If that
                    // file is missing, the executable stays as the icon.
                    if (manifest.Description.HasBrandPackage)
                    {
                        // unpack to branding subdirectory
                        string brandTargetDirectory = Path.Combine(Path.GetDirectoryName(newShortcutPath), Constants.BrandingDirectory);
                        var brandedIconpath = Path.Combine(brandTargetDirectory, Constants.ApplicationIconFile);

                        // only use if it exists (fall back to EXE if it doesn't)
                        if (File.Exists(brandedIconpath))
                        {
                            iconPath = brandedIconpath;
                        }
                    }

                    var targetIconPath = iconPath ?? newShortcutPath;
                    Logger.Info("UpdateLink: Setting iconPath to: '{0}'", targetIconPath);
                    shortcut.IconPath = targetIconPath;

                    // IconIndex is reset only on this fallback. When the chosen icon file exists,
                    // the previous IconIndex is kept.
                    if (!File.Exists(targetIconPath))
                    {
                        Logger.Warn("UpdateLink: Tried to use {0} for icon path but didn't exist, falling back to EXE", targetIconPath);
                        shortcut.IconPath = newShortcutPath;
                        shortcut.IconIndex = 0;
                    }
                }

                // A version string that Version can't parse throws here. The catch below then logs
                // it, and the shortcut is neither saved nor copied.
                version = new Version(manifest.Identity.Version.ToString());

                // On update, the edited link goes through the copy routine instead of being saved
                // in place, so its AppUserModelId comes from the start menu shortcut.
                if (isUpdate)
                {
                    CopyShortcutfromStartMenuToSyncAppModelID(shortcut, manifest, version);
                }
                else
                {
                    shortcut.Save();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "UpdateLink: Couldn't update shortcut {0}", shortcut.ShortCutFile);
                return;
            }

            Logger.Info("UpdateLink: Finished shortcut successfully");
            Logger.Info("UpdateLink: New iconPath is: '{0}' and IconIndex is '{1}'", shortcut.IconPath, shortcut.IconIndex);
        }

        /// <summary>
        /// This method copies the shortcut from startmenu to the oldtaskbar shortcut.This is done to ensure that all pins get the update AppuModelId
        /// </summary>

        private static void CopyShortcutfromStartMenuToSyncAppModelID(ShellLink shortcut, InstallationManifest manifest, Version version)
        {
            try
            {
                string oldTaskbarShortcut = shortcut.ShortCutFile;
                string newStartMenuShortcut = string.Empty;

                var product = manifest.Description.Product;
                var brandPackage = manifest.BrandPackage;
                // The brand product name is used when it is non-empty, otherwise the product name.
                // For example, a brand "X" gives "X.lnk".
                var brandProductName = brandPackage != null && !string.IsNullOrEmpty(brandPackage.ProductName) ? brandPackage.ProductName : null;
                var resolveTargetName = !string.IsNullOrEmpty(brandProductName) ? brandProductName : product;
                var path = string.Empty;
                if (version >= new Version(6, 2, 0, 0))
                {
                    path = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                    newStartMenuShortcut = Path.Combine(path, resolveTargetName + ".lnk");
                }
                else
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Constants.MinerexCalleriaDirectoryNameBefore6Dot2);
                    newStartMenuShortcut = Path.Combine(path, resolveTargetName + ".lnk");
                }

                if (!string.IsNullOrEmpty(newStartMenuShortcut))
                {
                    if (!File.Exists(newStartMenuShortcut))
                    {
                        Logger.Info("CopyShortcutfromStartMenuToSyncAppModelID : shortcut {0} at start menu does not exist.", newStartMenuShortcut);
                        Logger.Info("CopyShortcutfromStartMenuToSyncAppModelID : checking if startmenu shortcut with duplicate name exist.");
                        // The out value replaces the expected path and is what gets copied below.
                        Shell.ShortcutHelper.IsShortcutFileExist(path, resolveTargetName, out newStartMenuShortcut);
                    }
                    Logger.Info("CopyShortcutfromStartMenuToSyncAppModelID : shortcut is getting copied from {0} to {1}", newStartMenuShortcut, oldTaskbarShortcut);
                    string newOldTaskbarShortcut = oldTaskbarShortcut;
                    var shortcutFileNameToProcess = Path.GetFileNameWithoutExtension(oldTaskbarShortcut);
                    // The pin is renamed to the product name when its file name doesn't contain
                    // that name, compared case-sensitively. For example, "Old App.lnk" with name
                    // "New App" becomes "New App.lnk". If a file with the new name already exists,
                    // File.Move throws, the catch logs it, and no copy is made.
                    if (!shortcutFileNameToProcess.Contains(resolveTargetName))
                    {
                        newOldTaskbarShortcut = oldTaskbarShortcut.Replace(shortcutFileNameToProcess, resolveTargetName);
                        Logger.Info("Renaming the shortcut from {0} to {1}", oldTaskbarShortcut, newOldTaskbarShortcut);
                        File.Move(oldTaskbarShortcut, newOldTaskbarShortcut);
                        shortcut.ShortCutFile = newOldTaskbarShortcut;
                        shortcut.Save();
                        Logger.Info("Shortcut saved with target {0}", shortcut.Target);
                    }

                    // The overwrite flag replaces the link just saved with a byte copy of the
                    // start menu shortcut, including its AppUserModelId. The pin therefore ends up
                    // identical to the start menu shortcut, not to the target and icon set by
                    // UpdateLink.
                    File.Copy(newStartMenuShortcut, newOldTaskbarShortcut, true);

                }


            }
            catch (Exception ex)
            {
                Logger.Error(ex, "CopyShortcutfromStartMenuToSyncAppModelID : The pinned executable could not upgrade.", shortcut.ShortCutFile);
            }
        }

        /// <summary>
        /// Pin or unpin an executable file to the taskbar.
        /// </summary>
        /// <param name="filePath">The path to the executable.</param>
        /// <param name="pin">If the executable should be pinned or unpinned, if false the executable will be unpinned.</param>
        /// <returns>If the operation was successful.</returns>
        public static bool PinUnpinTaskbar(string filePath, bool pin)
        {
            return PinUnpin(filePath, pin, 5386, 5387);
        }

        public static void PinUnpinStartMenu(string filePath, bool pin)
        {
            // Two ID pairs are tried one after the other. Both calls always run, and their results
            // are ignored.
            PinUnpin(filePath, pin, 5381, 5382);
            PinUnpin(filePath, pin, 51201, 51394);
        }

        public static bool PinUnpin(string filePath, bool pin, int pinAction, int unPinAction)
        {
            try
            {
                // A missing file returns false instead of throwing, so unpinning a path that is
                // already gone is harmless.
                if (!File.Exists(filePath))
                {
                    Logger.Error("filePath {0} does not exist", filePath);
                    return false;
                }

                int maxLength = 255;
                int action = pin ? pinAction : unPinAction;
                StringBuilder buffer = new StringBuilder(maxLength);
                // The IDs are string resources in Shell32.dll. The loaded text is compared with
                // each verb's display name, so the match follows the strings the shell itself
                // shows.
                LoadString(LoadLibrary("Shell32.dll"), (uint)action, buffer, maxLength);
                String verb = buffer.ToString();

                string path = System.IO.Path.GetDirectoryName(filePath);
                string filename = System.IO.Path.GetFileName(filePath);

                Type shellApplicationType = Type.GetTypeFromProgID("Shell.Application");
                // Shell.Application is late-bound through dynamic. Member lookups are resolved at
                // run time, and a binder failure is caught below like any other error.
                dynamic shell = Activator.CreateInstance(shellApplicationType);
                var directory = shell.NameSpace(path);
                var link = directory.ParseName(filename);
                var verbs = link.Verbs();

                // Only the first verb whose name equals the loaded text exactly is invoked. If
                // none matches, the method returns false without doing anything.
                for (int i = 0; i < verbs.Count; i++)
                {
                    dynamic shellVerb = verbs.Item(i);
                    if (shellVerb.Name.Equals(verb))
                    {
                        shellVerb.DoIt();
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to remove pinned executable using new method.: {0}", filePath);
                return false;
            }
        }

        /// <summary>
        /// Method to Dump Pinned executables found specifically during diagnostic scenarios
        /// </summary>
        /// <param name="installationRoot">Root of the installation eg: c:\Users\<user>\AppData\Local\Programs</param>
        /// <param name="installDirectory">New installation directory eg: c:\Users\<user>\AppData\Local</param>
        public static void DumpPinned(string installationRoot, string installDirectory)
        {
            // If our OS is not at least Windows 7 we don't support pinning yet
            if (Environment.OSVersion.Version < new Version(6, 1))
            {
                Logger.Info("UpdatePinnedExecutables: Found OS {0}, doesn't support pinning.", Environment.OSVersion.Version);
                return;
            }

            string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // The dump lists only taskbar and start menu pins, and writes to the console rather
            // than the log.
            InternalDumpPinned(System.IO.Path.Combine(applicationData, windowsTaskbarPath), installationRoot, installDirectory, false);
            InternalDumpPinned(System.IO.Path.Combine(applicationData, windowsStartMenuPath), installationRoot, installDirectory, true);
        }

        private static void InternalDumpPinned(string pinnedAppPath, string installationRoot, string installDirectory, bool startMenu)
        {
            // Get application data folder (AppData\Roaming)
            string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            if (!System.IO.Directory.Exists(pinnedAppPath))
            {
                Logger.Info("UpdatePinnedExecutables: Pinned app directory {0} doesn't exist.", pinnedAppPath);
                return;
            }
            else
            {
                Logger.Info("UpdatePinnedExecutables: ApplicationDatPath={0} PinnedAppPath={1} ", applicationData, pinnedAppPath);
            }

            //Contents of Pinned applications is referenced to .shellink file,
            //Hence shortcut path of the application should be retrieved.
            ShellLink[] shellLinks = GetShelllnkFilesFromDirectory(pinnedAppPath);

            foreach (ShellLink shortcut in shellLinks)
            {
                try
                {
                    // Any property read can throw. A failure is logged for that shortcut, and the
                    // rest are still printed.
                    Console.WriteLine("arguments {0}", shortcut.Arguments);
                    Console.WriteLine("description {0}", shortcut.Description);
                    Console.WriteLine("Display Mode {0}", shortcut.DisplayMode);
                    Console.WriteLine("HotKey {0}", shortcut.HotKey);
                    Console.WriteLine("IconIndex {0}", shortcut.IconIndex);
                    Console.WriteLine("IconPath {0}", shortcut.IconPath);
                    Console.WriteLine("LargeIcon {0}", shortcut.LargeIcon);
                    Console.WriteLine("ShortCutFile {0}", shortcut.ShortCutFile);
                    Console.WriteLine("SmallIcon {0}", shortcut.SmallIcon);
                    Console.WriteLine("Target {0}", shortcut.Target);
                    Console.WriteLine("WorkingDirectory {0}", shortcut.WorkingDirectory);
                    Console.WriteLine("AppUserModelId {0}", shortcut.GetAppUserModelId());
                    shortcut.DumpProps();
                    Console.WriteLine("-----------------------------------------------------");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "UpdatePinnedExecutables: shortcut failed: {0}", shortcut.Target);
                }
            }
        }
    }
}
