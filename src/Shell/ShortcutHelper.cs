using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Updater.Log;
using Updater.Win32;
using Updater.Manifest;

namespace Updater.Shell
{
    public static class ShortcutLocationExtensions
    {
        /// <summary>
        /// Builds a space-separated list of the three set flags in fixed order, each followed by a
        /// space; for example StartMenu|Startup gives "StartMenu Startup ".
        /// </summary>
        public static string ToFriendlyString(this ShortcutLocation location)
        {
            var result = new StringBuilder();
            if ((location & ShortcutLocation.StartMenu) == ShortcutLocation.StartMenu)
                result.Append("StartMenu ");

            if ((location & ShortcutLocation.Desktop) == ShortcutLocation.Desktop)
                result.Append("Desktop ");

            if ((location & ShortcutLocation.Startup) == ShortcutLocation.Startup)
                result.Append("Startup ");

            return result.ToString();
        }
    }

    public class ShortcutHelper
    {
        /// <summary>
        /// Holds the manifest version from the most recent CreateShortcut call; being static, it is
        /// shared by all calls.
        /// </summary>
        private static String version = string.Empty;

        public static void CreateShortcut(InstallationManifest manifest, ShortcutLocation locations, bool updateOnly, string arguments, bool hasBrandPackage)
        {
            string executable = ManifestHelper.InstallationEntryPoint(manifest);
            // Any branding start-up file is resolved against the folder of the entry point.
            string executableDirectory = Path.GetDirectoryName(executable);
            // default value would be the main executable (no branding)
            string linkTarget = executable;

            // get the manifest items
            string publisher = manifest.Description.Publisher;
            string product = manifest.Description.Product;
            Package brandingPackage = manifest.BrandPackage;
            version = manifest.Identity.Version.ToString();

            if (brandingPackage != null && !String.IsNullOrEmpty(brandingPackage.AppStartUp))
            {
                linkTarget = Path.Combine(executableDirectory, brandingPackage.AppStartUp);
            }

            string brandProductName = (brandingPackage != null && !String.IsNullOrEmpty(brandingPackage.ProductName)) ? brandingPackage.ProductName : null;
            string linkTargetName = !String.IsNullOrEmpty(brandProductName) ? brandProductName : product;

            // Both stay empty here; InstallShortcut swaps the empty icon for the branding icon
            // file or the executable.
            string description = "";
            string icon = "";

            Logger.Info("Creating shortcut for {0} [{1}] updateonly={2}, arguments={3}, icon={4},brandProductName={5}", linkTarget, locations, updateOnly, arguments, icon, brandProductName);
            // Enum.GetValues yields every defined member; a member is handled only if all its bits
            // are in locations and GetLinkDirectory maps it to a folder, since unmapped members
            // return null and are skipped.
            foreach (ShortcutLocation location in Enum.GetValues(typeof(ShortcutLocation)))
            {
                string shortcut = String.Empty;
                string linkDirectory = GetLinkDirectory(location, publisher, version);
                if ((locations & location) == location && !String.IsNullOrEmpty(linkDirectory))
                {
                    Logger.Info("Getting the .lnk file path from {0} for shortcut {1}", linkDirectory, location);
                    // The folder is created even when updateOnly is set, where this path is only
                    // used in the error log.
                    shortcut = GetLinkTarget(linkDirectory, linkTargetName, true, version);
                    try
                    {
                        if (!updateOnly)
                            InstallShortcut(hasBrandPackage, manifest, executable, description, arguments, icon, linkTarget, shortcut);
                        else
                        {
                            Logger.Info("Preserving and migrating the shortcut {0} at location {1}", shortcut, location);
                            PreserveAndMigrateShortcut(version, location, publisher, linkTarget, linkTargetName);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "CreateShortcut : Failed to save shortcut {0}", shortcut);
                        // ignore, not worth failing over
                    }
                }
            }
        }

        /// <summary>
        /// Saves a link to linkTarget as shortcutFile. Errors are logged and swallowed, so a failed
        /// link never stops the install.
        /// </summary>
        private static void InstallShortcut(bool hasBrandPackage, InstallationManifest manifest, String executable, string description, string arguments, string icon, string linkTarget, string shortcutFile)
        {
            try
            {
                // first create the link
                // use the user specified icon
                // if none available use the executable's app icon
                if (hasBrandPackage)
                {
                    // in case of branding we may not have updated the Main exe's icon at all
                    // so we can read the app icon path from Branding directory
                    string brandingDirectory = Path.Combine(Path.GetDirectoryName(executable), Constants.BrandingDirectory);
                    string icoFile = Path.Combine(brandingDirectory, Constants.ApplicationIconFile);
                    if (File.Exists(icoFile))
                        icon = icoFile;
                }
                // Falls back to the executable for a null icon or the empty string passed by
                // CreateShortcut.
                string linkIcon = String.IsNullOrEmpty(icon) ? executable : icon;
                // WorkingDirectory is the entry point's folder even when Target is a branding
                // start-up file beside it.
                ShellLink link = new ShellLink()
                {
                    Target = linkTarget,
                    IconPath = linkIcon,
                    WorkingDirectory = Path.GetDirectoryName(executable),
                    Description = description,
                    Arguments = arguments
                };

                // set the AppUserModelID on the shortcut
                var appId = ManifestHelper.AppUserModelId(manifest);
                Logger.Info("Setting shortcut app id to {0}", appId);
                // Windows uses a shortcut's AppUserModelID to tie it to the application's taskbar
                // entries; the ID comes from ManifestHelper.AppUserModelId for this manifest.
                link.SetAppUserModelId(appId);

                Logger.Info("About to save shortcut: {0} (target {1}, workingDir {2}, args {3},icon {4})", shortcutFile, link.Target, link.WorkingDirectory, link.Arguments, linkIcon);
                link.Save(shortcutFile);
            }
            catch (Exception e)
            {
                Logger.Error(e, "InstallShortcut : Failed to save shortcut {0}", shortcutFile);
                // ignore, not worth failing over
            }
        }

        private static void PreserveAndMigrateShortcut(string version, ShortcutLocation location, string publisher, string exeName, string linkTargetProductName)
        {
            bool targetExists = false;
            // A version string that is not a dotted number throws here; CreateShortcut's catch
            // logs it and moves on to the next location.
            Version ver = new Version(version);

            Logger.Info("Executing GetShortCutTargets() for {0}.", location.ToString());
            // Array order is previous folder, new folder, previous target, new target.
            object[] shortcutInformation = GetShortCutTargets(location, publisher, version, linkTargetProductName);
            string prevShortcutDirectory = Convert.ToString(shortcutInformation[0]);
            string newShortcutDirectory = Convert.ToString(shortcutInformation[1]);
            string prevShortcutTarget = Convert.ToString(shortcutInformation[2]);
            string newShortcutTarget = Convert.ToString(shortcutInformation[3]);
            Logger.Info("PreserveAndMigrateShortcut : Shortcut directories found in machine are {0} and {1}.", prevShortcutDirectory, newShortcutDirectory);
            Logger.Info("PreserveAndMigrateShortcut : Shortcut Targets found in machine are {0} and {1}.", prevShortcutTarget, newShortcutTarget);

            string targetFileFound = String.Empty;
            Logger.Info("PreserveAndMigrateShortcut : version={0}, location={1}, publisher={2}, exeName={3}, linkTargetProductName={4}.", version, location.ToString(), publisher, version, exeName, linkTargetProductName);
            if (ver >= new Version(6, 2, 0, 0))
            {
                #region
                LnkFile[] shellLinks = null;
                Logger.Info("Executing IsShortcutFileExist() for {0}.", location.ToString());
                bool prevDirExists = false;
                // When the old folder does not exist, shellLinks stays null and prevDirExists
                // stays false, so the new folder is scanned instead.
                if (Directory.Exists(prevShortcutDirectory))
                {
                    shellLinks = PinnedExecutableHelper.GetlnkFilesFromDirectory(prevShortcutDirectory);
                    prevDirExists = IsLnkTargetExist(shellLinks, out targetFileFound);
                }
                if (prevDirExists)
                {
                    Logger.Info("Checking if legacy target exist and preserving shortcuts.");
                    foreach (var shortcut in shellLinks)
                    {
                        if (PinnedExecutableHelper.IsValidLnkTarget(shortcut))
                        {
                            string shortcutProductName = getLinkTargetName(shortcut.ShortCutFile, linkTargetProductName);
                            // Always true in this branch, since prevDirExists gated entry to it.
                            targetExists = prevDirExists;
                            PreserveShortcutOnUpgrade(targetExists, exeName, prevShortcutDirectory, shortcutProductName, shortcut.ShortCutFile, newShortcutTarget, targetFileFound, version, location);
                        }
                    }
                }
                else
                {
                    Logger.Info("Checking if target exist and preserving shortcuts.");
                    shellLinks = PinnedExecutableHelper.GetlnkFilesFromDirectory(newShortcutDirectory);
                    targetExists = IsLnkTargetExist(shellLinks, out targetFileFound);
                    foreach (var shortcut in shellLinks)
                    {
                        if (PinnedExecutableHelper.IsValidLnkTarget(shortcut))
                        {
                            string shortcutProductName = getLinkTargetName(shortcut.ShortCutFile, linkTargetProductName);
                            PreserveShortcutOnUpgrade(targetExists, exeName, newShortcutDirectory, shortcutProductName, shortcut.ShortCutFile, newShortcutTarget, targetFileFound, version, location);
                        }
                    }
                }
                #endregion
            }
            else if (ver < new Version(6, 2, 0, 0))
            {
                LnkFile[] shellLinks = PinnedExecutableHelper.GetlnkFilesFromDirectory(newShortcutDirectory);
                targetExists = IsLnkTargetExist(shellLinks, out targetFileFound);
                foreach (var shortcut in shellLinks)
                {
                    if (PinnedExecutableHelper.IsValidLnkTarget(shortcut))
                    {
                        string shortcutProductName = getLinkTargetName(shortcut.ShortCutFile, linkTargetProductName);
                        Logger.Info("Executing IsShortcutFileExist() for target {0} at location {0}.", shortcutProductName, location.ToString());
                        // targetExists is set from the whole folder, so it is the same for every
                        // link in this loop.
                        if (targetExists)
                            PreserveShortcutOnUpgrade(targetExists, exeName, newShortcutDirectory, shortcutProductName, shortcut.ShortCutFile, prevShortcutTarget, targetFileFound, version, location);
                        else
                        {
                            Logger.Info("Executing PreserveShortcutOnUpgrade() for location{0}.", location.ToString());
                            PreserveShortcutOnUpgrade(targetExists, exeName, prevShortcutDirectory, shortcutProductName, prevShortcutTarget, prevShortcutTarget, targetFileFound, version, location);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links whose file name contains one of three fixed product strings (case-sensitive match)
        /// take the current product name; any other link keeps its own file name without extension.
        /// The result becomes the prefix of the renamed link in PreserveShortcutOnUpgrade.
        /// </summary>
        private static string getLinkTargetName(string shortCutFile, string linkTargetProductName)
        {
            string shortcutFileLoaded = Path.GetFileNameWithoutExtension(shortCutFile);
            string linkTargetName = string.Empty;
            if (shortcutFileLoaded.Contains("MELTANO ONE") || shortcutFileLoaded.Contains("Minerex ONE") || shortcutFileLoaded.Contains("MELTANO T1"))
            {
                linkTargetName = linkTargetProductName;
            }
            else
            {
                linkTargetName = shortcutFileLoaded;
            }
            return linkTargetName;
        }

        private static void PreserveShortcutOnUpgrade(bool targetExists, string exePath, string sourceShortcutDir, string linkTargetProductName, string sourceShortcutTarget, string destinationShortcutTarget, string targetFileFound, string version, ShortcutLocation location)
        {
            try
            {
                Logger.Info("PreserveShortcutOnUpgrade : targetExists={0}, exePath={1}, targetShortcutName={2}, version={3}, sourceTarget={4}, destinationTarget={5}.", targetExists, exePath, linkTargetProductName, version, sourceShortcutTarget, destinationShortcutTarget);
                // A missing source falls back to targetFileFound, the first valid link the caller
                // found, which is an empty string when none was found.
                if (!File.Exists(sourceShortcutTarget))
                {
                    sourceShortcutTarget = targetFileFound;
                    Logger.Info("Source shortcut target is {0}", sourceShortcutTarget);
                }
                if (sourceShortcutTarget != destinationShortcutTarget && !String.IsNullOrEmpty(sourceShortcutTarget))
                {
                    string sourceTarget = destinationShortcutTarget;
                    Logger.Info("PreserveShortcutOnUpgrade : Shortcut is getting copied from {0} to {1}", sourceShortcutTarget, destinationShortcutTarget);
                    // Overwrite is on, so an existing link at the destination is replaced.
                    File.Copy(sourceShortcutTarget, destinationShortcutTarget, true);

                    // Rename the old lnk file with old version 
                    string oldLnkName = linkTargetProductName + version + ".lnk";
                    sourceTarget = Path.Combine(sourceShortcutDir, oldLnkName);
                    Logger.Info("Shortcut was renamed to {0} so that the new shortcut can be pinned.", sourceTarget);
                    // File.Move throws if a file with the renamed name already exists; the catch
                    // then logs and the delete step below is skipped.
                    File.Move(sourceShortcutTarget, sourceTarget);

                    string destDir = Path.GetDirectoryName(destinationShortcutTarget);

                    // Added below if condition to delete the shortcut which is in the same old location where we renamed it.
                    // Since we use default shortcut location for delete, this 2nd shortcut doesn't get deleted.
                    string[] files = Directory.GetFiles(sourceShortcutDir, "*.lnk");
                    foreach (var file in files)
                    {
                        if (sourceTarget == file)
                        {
                            File.Delete(file);
                            Logger.Info("PreserveShortcutOnUpgrade : The duplicate shortcut {0} was deleted as the original shortcut was migrated.", file);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "ShortcutHelper: Failed to update the pinned shortcut from {0} to {1}", sourceShortcutTarget, destinationShortcutTarget);
            }
        }

        /// <summary>
        /// For StartMenu the previous folder is the fixed old Programs subfolder and the new folder
        /// is Programs itself, whatever the version, unlike GetLinkDirectory. For Desktop and
        /// Startup both folders come from GetLinkDirectory and are identical. Any other location
        /// leaves all four entries as empty strings. Targets are folder plus product name plus
        /// ".lnk". Returns null if building the paths throws.
        /// </summary>
        private static object[] GetShortCutTargets(ShortcutLocation location, string publisher, string version, string linkTargetProductName)
        {
            object[] shortcutInfo = null;
            try
            {
                string prevShortcutDirectory = String.Empty;
                string newShortcutDirectory = String.Empty;
                string prevShortcutTarget = String.Empty;
                string newShortcutTarget = String.Empty;

                if (location == ShortcutLocation.StartMenu)
                {
                    prevShortcutDirectory = GetT1StartMenuOldShortCutDirectory(location, Constants.MinerexCalleriaDirectoryNameBefore6Dot2);
                    newShortcutDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
                    prevShortcutTarget = Path.Combine(prevShortcutDirectory, linkTargetProductName + ".lnk");
                    newShortcutTarget = Path.Combine(newShortcutDirectory, linkTargetProductName + ".lnk");
                }
                else if (location == ShortcutLocation.Desktop || location == ShortcutLocation.Startup)
                {
                    prevShortcutDirectory = GetLinkDirectory(location, publisher, version);
                    newShortcutDirectory = GetLinkDirectory(location, publisher, version);
                    prevShortcutTarget = Path.Combine(prevShortcutDirectory, linkTargetProductName + ".lnk");
                    newShortcutTarget = Path.Combine(newShortcutDirectory, linkTargetProductName + ".lnk");
                }

                shortcutInfo = new object[] { prevShortcutDirectory, newShortcutDirectory, prevShortcutTarget, newShortcutTarget };

            }
            catch (Exception e)
            {
                Logger.Error(e, "ShortcutHelper: Error occured in GetShortCutTargets()");
            }
            return shortcutInfo;
        }

        /// <summary>
        /// Returns true with the file of the first link whose target PinnedExecutableHelper
        /// accepts; on an empty array or no match it returns false and an empty file name.
        /// </summary>
        private static bool IsShortcutTargetExist(ShellLink[] shellLinks, out string fileFound)
        {
            bool targetFound = false;
            fileFound = String.Empty;

            foreach (var shortCut in shellLinks)
            {
                if (PinnedExecutableHelper.IsValidShortcutTarget(shortCut))
                {
                    targetFound = true;
                    fileFound = shortCut.ShortCutFile;
                    break;
                }
            }
            return targetFound;
        }

        /// <summary>
        /// Same first-match rule as IsShortcutTargetExist but for LnkFile entries; the found file
        /// serves callers as the fallback source in PreserveShortcutOnUpgrade.
        /// </summary>
        private static bool IsLnkTargetExist(LnkFile[] shellLinks, out string fileFound)
        {
            bool targetFound = false;
            fileFound = String.Empty;

            foreach (var shortCut in shellLinks)
            {
                if (PinnedExecutableHelper.IsValidLnkTarget(shortCut))
                {
                    targetFound = true;
                    fileFound = shortCut.ShortCutFile;
                    break;
                }
            }
            return targetFound;
        }

        /// <summary>
        /// Searches the folder and all subfolders for .lnk files whose name starts with the product
        /// name (case-sensitive) and returns the first in enumeration order. A missing or
        /// unreadable folder is logged and reported as not found.
        /// </summary>
        public static bool IsShortcutFileExist(string directory, string linkTargetProductName, out string fileFound)
        {
            try
            {
                Logger.Info("IsShortcutFileExist : directory={0}, linkTargetProductName={1}.", directory, linkTargetProductName);
                string[] files = Directory.GetFiles(directory, "*.lnk", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    string fileName = Path.GetFileName(file);
                    if (fileName.StartsWith(linkTargetProductName))
                    {
                        fileFound = file;
                        Logger.Info("IsShortcutFileExist : shortcut file {0} was found during upgrade.", fileFound);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "ShortcutHelper: Error occured in IsShortcutFileExist()");
            }

            fileFound = String.Empty;
            Logger.Info("IsShortcutFileExist : No shortcut file starting with {0} was found in directory {1}.", linkTargetProductName, directory);
            return false;
        }

        /// <summary>
        /// Joins folder and name, so folder D and product App give D\App.lnk; the folder is created
        /// first when asked.
        /// </summary>
        private static string GetLinkTarget(string dir, string product, bool createDirectoryIfNecessary, string version)
        {
            if (createDirectoryIfNecessary && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            return Path.Combine(dir,
                product + ".lnk");
        }

        private static string GetLinkDirectory(ShortcutLocation location, string publsher, string version)
        {
            string dir = null;
            switch (location)
            {
                case ShortcutLocation.Desktop:
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    break;
                case ShortcutLocation.StartMenu:
                    dir = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.StartMenu), "Programs");
                    // Added for T1 Build directory creation is not required 
                    if (new Version(version) < new Version(6, 2, 0, 0))
                        dir = Path.Combine(dir, publsher);
                    break;
                case ShortcutLocation.Startup:
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                    break;
            }

            return dir;
        }

        /// <summary>
        /// Builds Programs\&lt;name&gt; under the current user's Start Menu; the caller passes a
        /// fixed folder constant as the name.
        /// </summary>
        private static string GetT1StartMenuOldShortCutDirectory(ShortcutLocation location, string publsher)
        {
            string dir = null;
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", publsher);
            Logger.Info("GetT1StartMenuOldShortCutDirectory : Startmenu old shortuct directory is ={0}.", dir);
            return dir;
        }

        public static void RemoveShortcutsForExecutables(IList<string> executables, ShortcutLocation locations, string publsher, string product, string version)
        {
            foreach (ShortcutLocation location in Enum.GetValues(typeof(ShortcutLocation)))
            {
                if ((locations & location) == location)
                {
                    try
                    {
                        RemoveShortcuts(GetLinkDirectory(location, publsher, version), executables);

                        if (location == ShortcutLocation.StartMenu)
                        {
                            Version ver = new Version(version);
                            string windowsStartMenuProgramsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
                            if (ver >= new Version(6, 2, 0, 0))
                                RemoveShortcuts((Path.Combine(windowsStartMenuProgramsDir, Constants.MinerexCalleriaDirectoryNameBefore6Dot2)), executables);
                            else
                                RemoveShortcuts(windowsStartMenuProgramsDir, executables);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(e, "Exception processing shortcut", e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Not recursive. A link is removed when its target starts with an executable path
        /// (case-sensitive) or has the same file name as one, so a link to C:\Old\App.exe also
        /// matches an executable listed as C:\New\App.exe. Links that cannot be opened are logged
        /// and kept.
        /// </summary>
        private static void RemoveShortcuts(string locationRootDirectory, IList<string> executables)
        {
            // A layout's folder that was never made holds no links.
            if (!Directory.Exists(locationRootDirectory))
                return;
            foreach (string shortcutFile in Directory.GetFiles(locationRootDirectory, "*.lnk"))
            {
                try
                {
                    ShellLink link = new ShellLink(shortcutFile);
                    bool removeIt = false;
                    foreach (string executable in executables)
                    {
                        if (link.Target.StartsWith(executable))
                        {
                            removeIt = true;
                        }

                        string targetFileName = Path.GetFileName(link.Target);
                        string executableFileName = Path.GetFileName(executable);

                        if (targetFileName == executableFileName)
                        {
                            removeIt = true;
                        }
                    }
                    link.Dispose();

                    if (removeIt)
                    {
                        try
                        {
                            Logger.Info("Removing shortcut {0}", shortcutFile);
                            File.Delete(shortcutFile);
                        }
                        catch (Exception e)
                        {
                            Logger.Warn(e, "Failed to delete shortcut {0}", shortcutFile);
                            // ignore, not fatal
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Couldn't open shortcut {0}", shortcutFile);
                    continue;
                }
            }
        }

        /// <summary>
        /// Scans each requested location's folder for .appref-ms files and keeps those whose
        /// subscription ID contains the production key, or the QA key when findQa is set. The
        /// result maps a location to one file; a second match in the same location makes
        /// Dictionary.Add throw, which the inner catch logs and skips. A missing folder throws out
        /// of the loop, so the outer catch returns whatever was found so far.
        /// </summary>
        public static IDictionary<ShortcutLocation, string> FindClickonceShortcuts(ShortcutLocation locations, bool findQa, string publisher, string version)
        {
            IDictionary<ShortcutLocation, string> shortcuts = new Dictionary<ShortcutLocation, string>();
            try
            {
                foreach (ShortcutLocation location in Enum.GetValues(typeof(ShortcutLocation)))
                {
                    if ((locations & location) == location)
                    {
                        string dir = GetLinkDirectory(location, publisher, version);
                        foreach (string shortcutFile in Directory.GetFiles(dir, "*.appref-ms"))
                        {
                            try
                            {
                                string subId;
                                Uri providerUri;
                                ParseAppRefShortcut(shortcutFile, out subId, out providerUri);
                                if (!findQa && subId.IndexOf(Updater.Utility.UninstallClickonce.ProductionCertificateKey) > 0)
                                {
                                    Logger.Info("Found a clickonce shortcut at {0}", shortcutFile);
                                    shortcuts.Add(location, shortcutFile);
                                }
                                else if (findQa && subId.IndexOf(Updater.Utility.UninstallClickonce.QACertificateKey) > 0)
                                {
                                    Logger.Info("Found a clickonce shortcut at {0}", shortcutFile);
                                    shortcuts.Add(location, shortcutFile);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Warn(e, "Couldn't open shortcut {0}", shortcutFile);
                                // ignore, not a valid appref-ms shortcut
                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error finding clickonce shortcuts");
            }
            return shortcuts;
        }

        /// <summary>
        /// Splits the file text at the first '#': text "A#B" gives subId "B" and a URI parsed from
        /// "A". On an early exit the outputs keep their defaults, an empty subId and about:blank;
        /// if only the URI fails to parse, subId is already set and stays set.
        /// </summary>
        public static void ParseAppRefShortcut(string shortcutFile, out string subId, out Uri providerUri)
        {
            subId = "";
            providerUri = new Uri("about:blank");

            FileInfo fi = new FileInfo(shortcutFile);
            // Files larger than 64 KB (65,536 bytes) are rejected before any reading.
            if (fi.Length > (64 * 1024))
            {
                Logger.Error("Shortcut length is too long {0}", shortcutFile);
                return;
            }

            // Encoding.Unicode reads UTF-16 little-endian; a byte order mark in the file overrides
            // it, since this constructor detects BOMs by default.
            using (StreamReader reader = new StreamReader(shortcutFile, Encoding.Unicode))
            {
                // Read the entire text file.
                string text;
                try
                {
                    text = reader.ReadToEnd();
                }
                catch (IOException e)
                {
                    Logger.Error(e, "Invalid Shortcut Format {0}", shortcutFile);
                    return;
                }
                Logger.Info("Shortcut Text={0}", text);

                if (text == null)
                {
                    Logger.Error("Invalid Shortcut Format 2 {0}", shortcutFile);
                    return;
                }

                // Everything after the '#' is the subscriptionId for the shortcut
                // Everything before it is the uri
                int indexOfHash = text.IndexOf('#');
                if (indexOfHash < 0)
                {
                    Logger.Error("Invalid Shortcut Format 3 {0}", shortcutFile);
                    return;
                }

                try
                {
                    // A '#' as the last character yields an empty subId.
                    subId = text.Substring(indexOfHash + 1);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    Logger.Error(e, "Invalid Shortcut Format 4 {0}", shortcutFile);
                    return;
                }
                catch (System.Runtime.InteropServices.SEHException e)
                {
                    Logger.Error(e, "Invalid Shortcut Format 5 {0}", shortcutFile);
                    return;
                }

                try
                {
                    // Text before the '#' that is not an absolute URI throws UriFormatException,
                    // leaving providerUri at about:blank.
                    providerUri = new Uri(text.Substring(0, indexOfHash));
                }
                catch (UriFormatException e)
                {
                    Logger.Error(e, "Invalid Shortcut Format 5 {0}", shortcutFile);
                    return;
                }
            }
        }
    }
}
