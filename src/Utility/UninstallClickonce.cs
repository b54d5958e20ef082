/*
 * Removes per-user ClickOnce installs signed with the production or QA key; exactly "QA" as the
 * environment selects the QA entries, and any other value selects the production ones.
 * IsClickonceInstalled and UninstallMinerexOne take their entry names from
 * ClickonceAddRemoveProgramHelper.FindEntries. UninstallMinerexOne reads each HKCU uninstall
 * entry's shortcut values, removes the .appref-ms link and its emptied folder, then deletes the
 * entry, reporting progress through the shared InstallationProgress. CleanUpClickOnceCache works
 * from store folder names alone and matches either key, while ImportUninstallInformation writes
 * entries back from XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Updater.Clickonce;
using Updater.Log;
using Updater.Shell;

namespace Updater.Utility
{
    /// <summary>
    /// Removes the legacy ClickOnce releases of one cluster: their uninstall entries, start menu
    /// links and ClickOnce store folders.
    /// </summary>
    public class UninstallClickonce
    {
        /// <summary>
        /// The public key tokens of the production and QA signing certificates, as they appear in
        /// ClickOnce subscription ids and store folder names.
        /// </summary>
        public const string ProductionCertificateKey = "4fd82a5c775f07da";
        public const string QACertificateKey = "9b1e37c5a2d04f68";

        private InstallationProgress _installationProgress;

        public UninstallClickonce(InstallationProgress installationProgress)
        {
            _installationProgress = installationProgress;
        }

        public bool IsClickonceInstalled(string environment)
        {
            return ClickonceAddRemoveProgramHelper.FindEntries(environment == "QA").Count > 0;
        }

        /// <summary>
        /// Puts back the uninstall entries recorded in the file, written as
        /// &lt;uninstall&gt;&lt;key name="..."&gt;&lt;value name="..."&gt;text&lt;/value&gt;&lt;/key&gt;&lt;/uninstall&gt;.
        /// </summary>
        public void ImportUninstallInformation(string uninstallFile)
        {
            // Only key children of the root and their value children are read; CreateSubKey opens
            // an existing entry, so recorded values overwrite same-named ones and other values
            // stay.
            XDocument document = XDocument.Load(uninstallFile);
            foreach (XElement key in document.Root.Elements("key"))
            {
                string name = (string)key.Attribute("name");
                Logger.Info("Importing uninstall entry {0}", name);
                using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(AddRemoveProgramHelper.uninstallRegSubKey + "\\" + name))
                {
                    foreach (XElement value in key.Elements("value"))
                    {
                        // Every value goes back as REG_SZ, whatever kind it had when recorded.
                        entry.SetValue((string)value.Attribute("name"), value.Value, RegistryValueKind.String);
                    }
                }
            }
        }

        public void UninstallMinerexOne(string environment)
        {
            IList<string> entries = ClickonceAddRemoveProgramHelper.FindEntries(environment == "QA");
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            Logger.Info("Found {0} clickonce installs for {1}", entries.Count, environment);

            // Each entry has its own try, so a failure is logged and the loop moves on to the
            // next.
            for (int i = 0; i < entries.Count; i++)
            {
                try
                {
                    using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(AddRemoveProgramHelper.uninstallRegSubKey, true))
                    {
                        string displayName, folderName, fileName;
                        // A missing entry gives null here and the GetValue below throws; the catch
                        // logs it and the entry is skipped. The inner using closes the entry
                        // before its tree is deleted.
                        using (RegistryKey entry = uninstallKey.OpenSubKey(entries[i]))
                        {
                            displayName = entry.GetValue("DisplayName") as string;
                            // An absent folder name becomes empty, so Path.Combine below yields
                            // the Programs folder itself; an absent file name skips the shortcut
                            // step.
                            folderName = entry.GetValue("ShortcutFolderName") as string ?? string.Empty;
                            fileName = entry.GetValue("ShortcutFileName") as string;
                        }
                        // Integer percent of entries begun: with 3 entries it reports 0, 33 and
                        // 66, and the call after the loop reports 100.
                        _installationProgress.UpdateCurrentStatus(i * 100 / entries.Count, "Removing clickonce install", displayName);

                        if (!string.IsNullOrEmpty(fileName))
                        {
                            string folder = Path.Combine(programs, folderName);
                            FileHelper.DeleteFile(Path.Combine(folder, fileName + ".appref-ms"));
                            // Removed only when a folder name was given, so an empty name does not
                            // take Programs itself, and only when empty, since a non-recursive
                            // Directory.Delete throws on contents.
                            if (folderName.Length > 0 && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                            {
                                Directory.Delete(folder);
                            }
                        }

                        Logger.Info("Removing clickonce uninstall entry {0} ({1})", entries[i], displayName);
                        // Reached only if nothing above threw, so a failed entry keeps its
                        // registry key.
                        uninstallKey.DeleteSubKeyTree(entries[i]);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to remove clickonce install {0}", entries[i]);
                }
            }
            _installationProgress.UpdateCurrentStatus(100, "Removing clickonce install", "Complete");
        }

        /// <summary>
        /// Deletes the folders of the ClickOnce store (LocalApplicationData\Apps\2.0) that belong
        /// to a release signed with either key.
        /// </summary>
        public void CleanUpClickOnceCache()
        {
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
            if (!Directory.Exists(store))
            {
                Logger.Info("No clickonce store at {0}", store);
                return;
            }

            // All levels are listed before any deletion, so subfolders of an already deleted
            // folder still come up; the Exists check skips them.
            foreach (string directory in Directory.GetDirectories(store, "*", SearchOption.AllDirectories))
            {
                string name = Path.GetFileName(directory);
                // An ordinal, case-sensitive substring test on the folder's own name, against both
                // keys whatever the environment.
                if (Directory.Exists(directory) && (name.Contains(ProductionCertificateKey) || name.Contains(QACertificateKey)))
                {
                    Logger.Info("Deleting clickonce store folder {0}", directory);
                    FileHelper.DeleteDirectory(directory);
                }
            }
        }

        public void DeleteOldClickonceShortcuts(IDictionary<ShortcutLocation, string> shortcuts)
        {
            // Null means nothing to delete; only the dictionary's values, the paths, are used.
            if (shortcuts == null)
            {
                return;
            }
            foreach (string shortcut in shortcuts.Values)
            {
                Logger.Info("Deleting clickonce shortcut {0}", shortcut);
                FileHelper.DeleteFile(shortcut);
            }
        }
    }
}
