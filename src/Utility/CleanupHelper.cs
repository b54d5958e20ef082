using System;
using System.Globalization;
using System.IO;
using Updater.Log;

namespace Updater.Utility
{
    /// <summary>
    /// Each installed version folder is marked with an install date file, so that an update can
    /// tell the version folders it made from anything else beside them.
    /// </summary>
    public static class CleanupHelper
    {
        public static void SetInstallationDetails(string installDirectory)
        {
            string file = Path.Combine(installDirectory, Constants.InstallDateFile);
            Logger.Info("CleanupHelper: writing {0}", file);
            File.WriteAllText(file, DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Deletes the marked version folders beside installDirectory; the folder itself stays.
        /// </summary>
        public static void CleanupOldInstall(string installDirectory)
        {
            string current = Path.GetFullPath(installDirectory);
            DirectoryInfo parent = Directory.GetParent(current);
            foreach (string directory in Directory.GetDirectories(parent.FullName))
            {
                if (string.Equals(Path.GetFullPath(directory), current, StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(Path.Combine(directory, Constants.InstallDateFile)))
                {
                    continue;
                }
                Logger.Info("CleanupHelper: removing old install {0}", directory);
                FileHelper.DeleteDirectory(directory);
            }
        }
    }
}
