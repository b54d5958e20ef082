/*
 * Carries a package download's outcome to handlers: a success flag, the manifest file and its
 * location, all fixed at construction because the setters are private.
 */
using System;

namespace Updater.Utility
{
    public class PackageDownloadCompleteEventArgs : EventArgs
    {
        public PackageDownloadCompleteEventArgs(bool success, string manifestFile, string manifestLocation)
        {
            Success = success;
            ManifestFile = manifestFile;
            ManifestLocation = manifestLocation;
        }

        public bool Success { get; private set; }
        public string ManifestFile { get; private set; }
        public string ManifestLocation { get; private set; }
    }
}
