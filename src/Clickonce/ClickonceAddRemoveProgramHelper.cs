using System.Collections.Generic;
using Microsoft.Win32;
using Updater.Shell;
using Updater.Utility;

namespace Updater.Clickonce
{
    /// <summary>
    /// Reads the per-user uninstall entries that ClickOnce made for the legacy releases. ClickOnce
    /// names each entry after a hash; its UninstallString runs dfshim.dll's ShArpMaintain with the
    /// release's public key token, which tells production from QA.
    /// </summary>
    public static class ClickonceAddRemoveProgramHelper
    {
        public static string FindPublisherName(bool isQa)
        {
            foreach (string name in FindEntries(isQa))
            {
                using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(AddRemoveProgramHelper.uninstallRegSubKey + "\\" + name))
                {
                    return entry.GetValue("Publisher") as string ?? string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The names of the ClickOnce entries signed with the QA or the production key.
        /// </summary>
        internal static IList<string> FindEntries(bool isQa)
        {
            string key = isQa ? UninstallClickonce.QACertificateKey : UninstallClickonce.ProductionCertificateKey;
            var entries = new List<string>();
            using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(AddRemoveProgramHelper.uninstallRegSubKey))
            {
                if (uninstallKey == null)
                {
                    return entries;
                }
                foreach (string name in uninstallKey.GetSubKeyNames())
                {
                    using (RegistryKey entry = uninstallKey.OpenSubKey(name))
                    {
                        string uninstallString = entry == null ? null : entry.GetValue("UninstallString") as string;
                        if (uninstallString != null && uninstallString.Contains("dfshim.dll,ShArpMaintain") && uninstallString.Contains(key))
                        {
                            entries.Add(name);
                        }
                    }
                }
            }
            return entries;
        }
    }
}
