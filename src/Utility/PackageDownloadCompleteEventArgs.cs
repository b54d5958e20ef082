using System;

namespace Updater.Utility
{
    public class PackageDownloadCompleteEventArgs : EventArgs
    {
        public PackageDownloadCompleteEventArgs(bool success, string manifestFile, string manifestLocation)
        {
            ManifestFile = manifestFile;
            ManifestLocation = manifestLocation;
        }

        public string ManifestFile { get; private set; }
        public string ManifestLocation { get; private set; }
    }
}
