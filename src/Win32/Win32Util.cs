using System;
using System.IO;
using System.Linq;

namespace Updater.Win32
{
    public static class Win32Util
    {
        /// <summary>
        /// True for a UNC path or a path on a network drive. Managed, so it answers the same on
        /// every platform; a path that cannot be resolved is not a network path.
        /// </summary>
        public static bool PathIsNetworkPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            if (path.StartsWith(@"\\") || path.StartsWith("//"))
            {
                return true;
            }
            try
            {
                string fullPath = Path.GetFullPath(path);
                DriveInfo drive = DriveInfo.GetDrives()
                    .Where(d => fullPath.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.Name.Length)
                    .FirstOrDefault();
                return drive != null && drive.DriveType == DriveType.Network;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
