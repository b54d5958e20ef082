using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using Updater.Log;
using Updater.Manifest;
using Updater.Properties;
using Updater.Utility;

namespace Updater.Shell
{
    public class AddRemoveProgramHelper
    {
        /// <summary>
        /// Path relative to Registry.CurrentUser in every use; each app's entry is the subkey
        /// uninstallRegSubKey + "\" + app name, a path built the same way by the writer and by all
        /// Current* readers.
        /// </summary>
        internal const string uninstallRegSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Creates a registry entry in HKCU for uninstalling an installed package.
        /// </summary>
        public static void CreateUninstallerRegistryEntry(InstallationManifest manifest, string initialManifestLocation, bool isServerInstall)
        {
            // Runs before anything is written; it swallows its own failures, so a missing or
            // undeletable old entry never stops the new entry from being created.
            CleanExistingAppRegKey(manifest);

            using (var uninstallerRegistryKey = Registry.CurrentUser.CreateSubKey(uninstallRegSubKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                string appName = manifest.Identity.Name;
                string appRegistrySubKey = uninstallRegSubKey + "\\" + appName;
                // CreateSubKey opens the key if it already exists, so each value below overwrites
                // the one from an earlier install, while a value this run skips (such as
                // installationType) keeps its earlier content.
                using (var appRegistryKey = Registry.CurrentUser.CreateSubKey(appRegistrySubKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    // Entries defined by Windows (http://msdn.microsoft.com/en-us/library/windows/desktop/ee872121.aspx)
                    string displayIconKey = ManifestHelper.InstallationEntryPoint(manifest);
                    // The icon path starts as the entry point file itself; its folder is where the
                    // branding subfolder is looked for.
                    string installDir = Path.GetDirectoryName(displayIconKey);
                    //if we have a branded package - we will use the icon in branding folder instead of in main application folder
                    if (manifest.BrandPackage != null)
                    {
                        // The branding icon replaces the entry point only when a brand package
                        // exists and the icon file is actually on disk; otherwise the entry point
                        // path stays as DisplayIcon.
                        string brandIconFullPath = Path.Combine(Path.Combine(installDir, Constants.BrandingDirectory), Constants.ApplicationIconFile);
                        if (File.Exists(brandIconFullPath))
                        {
                            displayIconKey = brandIconFullPath;
                        }
                    }

                    appRegistryKey.SetValue("DisplayIcon", displayIconKey, RegistryValueKind.String);
                    // Product name from the manifest is the default; a brand package overrides it
                    // only when its ProductName is non-empty, so a null or empty brand name keeps
                    // the manifest value.
                    string displayName = manifest.Description.Product;
                    var brandPackage = manifest.BrandPackage;
                    if (brandPackage != null)
                    {
                        if (!string.IsNullOrEmpty(brandPackage.ProductName))
                        {
                            displayName = brandPackage.ProductName;
                        }

                    }
                    appRegistryKey.SetValue("DisplayName", displayName, RegistryValueKind.String);

                    
                    // ProductID repeats the subkey name, and CurrentProduct reads this value back.
                    string productId =  appName ; // product id is unique based on the App Name.
                    appRegistryKey.SetValue("ProductID", productId, RegistryValueKind.String);

                    string displayVersion = manifest.Identity.Version.ToString();
                    appRegistryKey.SetValue("DisplayVersion", displayVersion, RegistryValueKind.String);

                    // Local clock formatted as eight digits of year, month and day, the string
                    // form Windows expects for InstallDate.
                    string installDate = DateTime.Now.ToString("yyyyMMdd");
                    appRegistryKey.SetValue("InstallDate",installDate, RegistryValueKind.String);

                    string installLocation = ManifestHelper.InstallationDirectory(manifest);
                    appRegistryKey.SetValue("InstallLocation", installLocation, RegistryValueKind.String);
                    Logger.Info("CreateUninstallerRegistryEntry installDate={0} , installLocation = {1} ", installDate, installLocation);

                    string publisher = manifest.Description.Publisher;
                    appRegistryKey.SetValue("Publisher", publisher, RegistryValueKind.String);

                    string uninstallCommand = ManifestHelper.UninstallCommand(manifest);
                    appRegistryKey.SetValue("UninstallString", uninstallCommand, RegistryValueKind.String);

                    string quietUninstallCommand = ManifestHelper.QuietUninstallCommand(manifest);
                    appRegistryKey.SetValue("QuietUninstallString", quietUninstallCommand, RegistryValueKind.String);

                    string urlUpdateInfo = "https://www.vendor.example/t1"; 


                    appRegistryKey.SetValue("URLUpdateInfo", urlUpdateInfo, RegistryValueKind.String);

                    string helpLink = "https://www.vendor.example";

                    appRegistryKey.SetValue("HelpLink", helpLink, RegistryValueKind.String);

                    // Entries not defined by Windows
                    int estimatedInstallSize = ManifestHelper.EstimatedInstallSize(manifest);
                    // Written as a DWord, so the int returned by ManifestHelper is stored
                    // unchanged as a 32-bit value.
                    appRegistryKey.SetValue("EstimatedSize", estimatedInstallSize, RegistryValueKind.DWord);

                    // NoModify and NoRepair set to 1 make Windows offer only uninstall for this
                    // entry, without Modify or Repair buttons.
                    appRegistryKey.SetValue("NoModify", 1, RegistryValueKind.DWord);

                    appRegistryKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);

                    appRegistryKey.SetValue("Language", 1033, RegistryValueKind.DWord); // This code lists the en-us language.

                    // InstallSource keeps the manifest file value as given and is read back by
                    // CurrentInstallSource; InstallSourceLocation below holds a directory instead.
                    appRegistryKey.SetValue("InstallSource", manifest.ManifestFile, RegistryValueKind.String);



                    // Entries not defined by Windows
                    //locale we pass in is the original manifest location for the initial install, else we default
                    // to the value on the manifest.This will then be used when the update is being applied
                    string installSourceLocation = manifest.InstallLocation;
                    // A non-empty initialManifestLocation overrides the manifest's own
                    // InstallLocation; null or empty keeps the manifest value.
                    if (!String.IsNullOrEmpty(initialManifestLocation))
                    {
                        installSourceLocation = initialManifestLocation;
                    }

            
                    // Only the directory part is stored; CurrentInstallSourceLocation passes the
                    // stored value through the same FileHelper call again when reading it.
                    installSourceLocation = FileHelper.GetDirectoryFromPath(installSourceLocation);

                    appRegistryKey.SetValue("InstallSourceLocation", installSourceLocation, RegistryValueKind.String);

                    // Entries not defined by Windows
                    var originalInstallLocation = manifest.InstallLocation; //setting it to manifest Http location for initial Http install

                    Logger.Info("CreateUninstallerRegistryEntry originalInstallLocation={0} ", originalInstallLocation);

                    // Same override as for InstallSourceLocation, but the full value is kept
                    // because only its scheme is inspected below.
                    if (!String.IsNullOrEmpty(initialManifestLocation))
                    {
                        originalInstallLocation = initialManifestLocation;
                    }

                    Logger.Info("CreateUninstallerRegistryEntry originalInstallLocation updated={0} ", originalInstallLocation);
                    // Three outcomes: a server install is always ClickOnce; otherwise a non-empty
                    // location is classified by its scheme; an empty location writes no
                    // installationType at all.
                    if (isServerInstall)
                    {
                        appRegistryKey.SetValue("installationType", "ClickOnce", RegistryValueKind.String);
                    }
                    else if (!String.IsNullOrEmpty(originalInstallLocation))
                    {
                        bool isWebUpdate = originalInstallLocation.ToUpper().Contains("HTTP://") || originalInstallLocation.ToUpper().Contains("HTTPS://");
                        Logger.Info("CreateUninstallerRegistryEntry isWebUpdate={0} ", isWebUpdate);
                        if (isWebUpdate)
                        {
                            appRegistryKey.SetValue("installationType", "ClickOnce", RegistryValueKind.String);
                        }
                        else
                        { 
                            appRegistryKey.SetValue("installationType", "Hybrid", RegistryValueKind.String);
                        }
                    }

                    var env = manifest.Description.Environment;
                    // Stored as the raw environment string; CleanExistingAppRegKey compares the
                    // same manifest field with "Prod" when choosing which old entry to delete.
                    appRegistryKey.SetValue("environment", env, RegistryValueKind.String);

                    Logger.Info("CreateUninstallerRegistryEntry urlUpdateInfo={0} , manifestLocation = {1} ", urlUpdateInfo, installSourceLocation);
                }
            }
            // Runs after both uninstall keys are disposed; exceptions from the steps above reach
            // the caller, whereas this call logs its own failures and never throws.
            SetRegistryForProtocolHandling(manifest);
            

        }


        /// <summary>
        /// set protocol registry for the application
        /// </summary>
        private static void SetRegistryForProtocolHandling(InstallationManifest manifest)
        {
            // Every failure in the protocol registration is logged and swallowed, so a broken
            // protocol key never fails the install.
            try
            {
                //setting protocol registry
                //get the install location
                var installLocation = ManifestHelper.InstallationDirectory(manifest);
                Logger.Info("SetRegistryForProtocolHandling : installLocation is {0} ", installLocation);
                
                string displayVersion = manifest.Identity.Version.ToString();
                //Delete the old protocol reg key if it is created by the versions below 6.3.4.0
                DeleteProtocolRegKeyIfExistForLegacyVersion(displayVersion);

                var executableName = "MELTANO ONE.exe";
                // The executable name is fixed, so the launched file is always that name directly
                // inside the installation directory.
                var applicationPath = Path.Combine(installLocation, executableName);

                
                using (RegistryKey hkcu = Registry.CurrentUser)
                {
                    using (RegistryKey protocolHandleKey = hkcu.CreateSubKey(Constants.ProtocolHandleKeyName))
                    {
                        // The default value for the registry key.
                        protocolHandleKey.SetValue(null, Resources.ProtocolHandleDefaultData);
                        // Indicates that this key defines a custom protocol, used by the shell.
                        protocolHandleKey.SetValue(Resources.ProtocolHandleUrlProtocolValueName, string.Empty);

                        using (RegistryKey defaultIconKey = protocolHandleKey.CreateSubKey(Resources.ProtocolDefaultIconSubKeyName))
                        {
                            // The ",1" suffix selects icon index 1 inside the executable rather
                            // than its first icon.
                            string defaultIconSubKeyData = applicationPath + ",1";
                            defaultIconKey.SetValue(null, defaultIconSubKeyData);

                            Logger.Info("SetRegistryForProtocolHandling : The data of defaultIcon key is {0}.", defaultIconSubKeyData);
                        }

                        using (RegistryKey shellKey = protocolHandleKey.CreateSubKey(Resources.ProtocolHandleShellSubKeyName))
                        {
                            shellKey.SetValue(null, Resources.ProtocolHandleShellSubKeyData);

                            using (RegistryKey openKey = shellKey.CreateSubKey(Resources.ProtocolHandleOpenSubKeyName))
                            {
                                using (RegistryKey commandKey = openKey.CreateSubKey(Resources.ProtocolHandleCommandSubKeyName))
                                {
                                    string urlReplacementParameter = "--url=%1";

                                    // PathToApplication contains the full path to the application that should be launched.
                                    string commandKeyData = "\"" + applicationPath + "\" " + "\"" + urlReplacementParameter + "\"";
                                    commandKey.SetValue(null, commandKeyData);
                                }
                            }
                            
                        }

                        using (RegistryKey applicationKey = protocolHandleKey.CreateSubKey(Resources.ProtocolHandleApplicationSubKeyName))
                        {
                            // Sets a named value on the application subkey; both its name and its
                            // data come from Resources.
                            applicationKey.SetValue(Resources.ProtocolHandleAppSubKeyValueName, Resources.ProtocolHandlePopupTitle);
                        }  
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "SetRegistryForProtocolHandling: Failure occurred while creating registry key at {0}\\{1}", Constants.ProtocolHandleKeyRoot, Resources.ProtocolHandleKey);
            }
        }

        /// <summary>
        /// Deletes the protocol registry key from the Legacy version Product (versions below 6.3.4.0)
        /// </summary>
        private static void DeleteProtocolRegKeyIfExistForLegacyVersion(string displayVersion)
        {
            Logger.Info("DeleteProtocolRegKeyIfExistForLegacyVersion : Deleting the Protocol handle key as install version is less than 6.3.4.0 ");
            try
            {
                // The version string is parsed here, inside the try, so a string Version cannot
                // parse is logged rather than thrown.
                Version versionCur = new Version(displayVersion);
                if (versionCur < new Version(6, 3, 4, 0))
                {
                    SafeDeleteProtocolHandleRegKey(Constants.ProtocolHandleKeyRoot,
                                             Constants.ProtocolHandleKeyName);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "DeleteProtocolRegKeyIfExistForLegacyVersion: Failed to remove protocol handle registry key {0}\\{1}", Constants.ProtocolHandleKeyRoot, Resources.ProtocolHandleKey);
            }

        }

        /// <summary>
        /// The key opened and deleted come from Constants.ProtocolHandleKeyRoot and
        /// Resources.ProtocolHandleKey; the two parameters appear only in the log messages, and
        /// every error is logged, not thrown.
        /// </summary>
        public  static void SafeDeleteProtocolHandleRegKey(string protocolHandleKeyRoot, string protocolHandleKeyName)
        {
            try
            {
                using (RegistryKey classKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Constants.ProtocolHandleKeyRoot, true))
                {
                    // A missing root key means there is nothing to delete, so the method returns
                    // quietly.
                    if (classKey != null)
                    {
                        // Subkey names are compared ignoring case, which matches how Windows
                        // treats registry key names.
                        bool containsRegKey = classKey.GetSubKeyNames().Any(x => x.Equals(Resources.ProtocolHandleKey, StringComparison.OrdinalIgnoreCase));
                        if (containsRegKey)
                        {
                            DeleteRegistryKey(classKey, Resources.ProtocolHandleKey);

                            Logger.Info("SafeDeleteProtocolHandleRegKey : Deleting registry key at {0}\\{1}", protocolHandleKeyRoot, protocolHandleKeyName);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "DeleteRegistryKey: Failed to delete registry key at {0}\\{1}", protocolHandleKeyRoot, protocolHandleKeyName);
            }
        }

        /// <summary>
        /// deletes single registry key completely with its child keys and values
        /// </summary>
        private static void DeleteRegistryKey(RegistryKey parentKey,  string keyName)
        {
            try
            {
                // Opened writable so that its children can be deleted through it.
                using (Microsoft.Win32.RegistryKey key = parentKey.OpenSubKey(keyName, true))
                {
                    if (key != null)
                    {
                        string[] subkeyNames = key.GetSubKeyNames();

                        foreach (string subkeyName in subkeyNames)
                        {
                            // Depth-first recursion: every child is emptied and removed before its
                            // parent, because DeleteSubKey cannot remove a key that still has
                            // subkeys.
                            DeleteRegistryKey(key, subkeyName);
                        }
                    }
                }

                // Passing false makes a missing key a no-op instead of an exception; if a child
                // could not be deleted, this call throws and the catch below logs it for this
                // level only.
                parentKey.DeleteSubKey(keyName, false);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "DeleteRegistryKey: Failed to delete registry key at {0}\\{1}", parentKey, keyName);
            }

        }


        private static void CleanExistingAppRegKey(InstallationManifest manifest)
        {
            // Round-trips the manifest version through its string form to get a System.Version
            // that can be compared.
            Version installVersion = new Version(manifest.Identity.Version.ToString());
            var registryKeyName = string.Empty;
            if (installVersion >= new Version(6, 3, 0, 0))
            {
                if(manifest.Description.Environment == "Prod")
                {
                    registryKeyName = Constants.UninstallOldRegKeyAppNameInProd;
                }
                else
                    registryKeyName = Constants.UninstallOldRegKeyAppNameInQA;
            }
            else
            {
                if (manifest.Description.Environment == "Prod")
                {
                    registryKeyName = Constants.UninstallNewRegKeyAppNameInProd;
                }
                else
                    registryKeyName = Constants.UninstallNewRegKeyAppNameInQA;
            }
                

            try
            {
                using (RegistryKey uninstallRegistryKey = Registry.CurrentUser.OpenSubKey(uninstallRegSubKey, true))
                {
                    // DeleteSubKeyTree throws when the named key is absent, and a missing
                    // uninstall root makes OpenSubKey return null; the catch below swallows both
                    // cases.
                    uninstallRegistryKey.DeleteSubKeyTree(registryKeyName);
                    Logger.Info("Deleted the registry key {0} at {1}", registryKeyName, uninstallRegSubKey);
                }
            }
            catch (Exception)
            {
                //Do nothing as the registry entries is the best effort
            }
        }

        /// <summary>
        /// Removes uninstall registry entry for an app.
        /// </summary>
        public static void RemoveUninstallerRegistryEntry(string productName)
        {
            try
            {
                Logger.Info("Removing uninstall registry key {0}\\{1}", uninstallRegSubKey, productName);
                var appRegistryKeyName = productName;
                using (var uninstallerRegistryKey = Registry.CurrentUser.CreateSubKey(uninstallRegSubKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    // DeleteSubKey throws when the entry is missing or still has subkeys; either
                    // way the error is only logged.
                    uninstallerRegistryKey.DeleteSubKey(appRegistryKeyName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to remove uninstall registry key {0}\\{1}", uninstallRegSubKey, productName);
            }
        }

        public static string CurrentInstallDirectory(string appName)
        {
            using (var uninstallerRegistryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                uninstallRegSubKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                string appRegistrySubKey = uninstallRegSubKey + "\\" + appName;
                using (var appRegistryKey = Registry.CurrentUser.OpenSubKey(appRegistrySubKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    // If the app's subkey is missing, OpenSubKey returns null and this line throws
                    // NullReferenceException to the caller; a missing value returns null. The
                    // other Current* readers behave the same way.
                    return (string)appRegistryKey.GetValue("InstallLocation");
                }
            }
        }


        public static string CurrentPublisher(string appName)
        {
            using (var uninstallerRegistryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                uninstallRegSubKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                string appRegistrySubKey = uninstallRegSubKey + "\\" + appName;
                using (var appRegistryKey = Registry.CurrentUser.OpenSubKey(appRegistrySubKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    return (string)appRegistryKey.GetValue("Publisher");
                }
            }
        }


        public static string CurrentProduct(string appName)
        {
            using (var uninstallerRegistryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                uninstallRegSubKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                string appRegistrySubKey = uninstallRegSubKey + "\\" + appName;
                using (var appRegistryKey = Registry.CurrentUser.OpenSubKey(appRegistrySubKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    return (string)appRegistryKey.GetValue("ProductID");
                }
            }
        }

        public static string CurrentInstallSource(string appName)
        {
            using (var uninstallerRegistryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                uninstallRegSubKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                string appRegistrySubKey = uninstallRegSubKey + "\\" + appName;
                using (var appRegistryKey = Registry.CurrentUser.OpenSubKey(appRegistrySubKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    return (string)appRegistryKey.GetValue("InstallSource");
                }
            }
        }

        public static string CurrentURLUpdateInfo(string appName)
        {
            using (var uninstallerRegistryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                uninstallRegSubKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                string appRegistrySubKey = uninstallRegSubKey + "\\" + appName;
                using (var appRegistryKey = Registry.CurrentUser.OpenSubKey(appRegistrySubKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    return (string)appRegistryKey.GetValue("URLUpdateInfo");
                }
            }
        }

        public static string CurrentInstallSourceLocation(string appName)
        {
            using (var uninstallerRegistryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                uninstallRegSubKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                string appRegistrySubKey = uninstallRegSubKey + "\\" + appName;
                using (var appRegistryKey = Registry.CurrentUser.OpenSubKey(appRegistrySubKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    // The stored value already went through GetDirectoryFromPath when written, and
                    // is passed through it once more here.
                    return FileHelper.GetDirectoryFromPath((string)appRegistryKey.GetValue("InstallSourceLocation"));
                }
            }
        }


        public static string InstallationRootDirectory(string appName)
        {
            //this is the absolute installation root, the parent of the "current" folder
            try
            {
                string currentInstallDir = CurrentInstallDirectory(appName);
                // A trailing backslash is ensured so GetParent returns the folder itself, and
                // .Parent then steps up one level: "C:\Apps\Foo\current" becomes
                // "C:\Apps\Foo\current\", then "C:\Apps\Foo\current", then "C:\Apps\Foo". Any
                // failure, including a missing entry, falls through to the empty string.
                return Directory.GetParent(currentInstallDir.EndsWith("\\")?currentInstallDir:currentInstallDir + "\\").Parent.FullName;
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        public static string CurrentDisplayName(string appName)
        {
            using (var uninstallerRegistryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                uninstallRegSubKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                string appRegistrySubKey = uninstallRegSubKey + "\\" + appName;
                using (var appRegistryKey = Registry.CurrentUser.OpenSubKey(appRegistrySubKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    return (string)appRegistryKey.GetValue("DisplayName");
                }
            }
        }

        public static string CurrentDisplayVersion(string appName)
        {
            using (var uninstallerRegistryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                uninstallRegSubKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                string appRegistrySubKey = uninstallRegSubKey + "\\" + appName;
                using (var appRegistryKey = Registry.CurrentUser.OpenSubKey(appRegistrySubKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    return (string)appRegistryKey.GetValue("DisplayVersion");
                }
            }
        }


        /// <summary>
        /// Installlocation is only assigned when a matching entry is found; otherwise the caller's
        /// value is left unchanged.
        /// </summary>
        public static Version getInstalledVersion(ref string Installlocation)
        {
            string version = string.Empty;

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(uninstallRegSubKey))
                {
                    // Subkeys are scanned in registry enumeration order, and the first name
                    // containing either Prod app-name constant as a substring wins.
                    foreach (string subkey_name in key.GetSubKeyNames())
                    {
                        using (RegistryKey subkey = key.OpenSubKey(subkey_name))
                        {
                            if (subkey_name.Contains(Constants.UninstallNewRegKeyAppNameInProd) || subkey_name.Contains(Constants.UninstallOldRegKeyAppNameInProd))
                            {
                                version = (string)subkey.GetValue("DisplayVersion");
                                Installlocation = (string)subkey.GetValue("InstallLocation");
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "error occurred in getInstalledVersion.");
            }

            // The Version constructor is outside the try, so when no entry matched or
            // DisplayVersion is absent, the empty or null string makes it throw to the caller.
            return new Version(version);
        }

        /// <summary>
        /// Same scan as getInstalledVersion, returning DisplayName through the ref parameter
        /// instead of InstallLocation; DisplayName is left untouched when nothing matches.
        /// </summary>
        public static Version getVersionAndDisplayName(ref string DisplayName)
        {
            string version = string.Empty;

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(uninstallRegSubKey))
                {
                    foreach (string subkey_name in key.GetSubKeyNames())
                    {
                        using (RegistryKey subkey = key.OpenSubKey(subkey_name))
                        {
                            if (subkey_name.Contains(Constants.UninstallNewRegKeyAppNameInProd) || subkey_name.Contains(Constants.UninstallOldRegKeyAppNameInProd))
                            {
                                version = (string)subkey.GetValue("DisplayVersion");
                                DisplayName = (string)subkey.GetValue("DisplayName");
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "error occurred in getVersionAndDisplayName.");
            }

            // As in getInstalledVersion, this parse is not caught, so a missing match or value
            // surfaces as an exception from the Version constructor.
            return new Version(version);
        }
    }
}
