/*
 * Carries an immutable answer about a package: whether it is available, a message and code, its
 * URL, assigned version, brand, initial manifest location and download speed limit.
 * IsLegacyClickonceInstallation classifies the URL through the static check, which callers can
 * also use on a raw URL.
 */
using System; 
namespace Updater.Utility
{
    public class PackageLocationInformation
    {
        /// <summary>
        /// Every property has a private setter, so all values are fixed here; the parameter
        /// initalManifestLocation fills InitialManifestLocation.
        /// </summary>
        public PackageLocationInformation(bool available, string message, int messageCode, string url, string assignedVersion, string brand,
            string initalManifestLocation, long maximumBytesPerSecond)
        {
            Available = available;
            Message = message;
            MessageCode = messageCode;
            Url = url;
            AssignedVersion = assignedVersion;
            Brand = brand;
            InitialManifestLocation = initalManifestLocation;
            MaximumBytesPerSecond = maximumBytesPerSecond;
        }

        public bool Available { get; private set; }
        public int MessageCode { get; private set; }
        public string Message { get; private set; }
        public string Url { get; private set; }
        public string AssignedVersion { get; private set; }
        public string Brand { get; private set; }
        public string InitialManifestLocation { get; private set; }

        public bool IsLegacyClickonceInstallation
        {
            get { return IsLegacyClickonceUrl(Url); }
        }

        public static bool IsLegacyClickonceUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            if (url.Contains(".application"))
                return true;

            return false;
        }

        /// <summary>
        /// Download speed limit in bytes per second. Use 0 to unlimited speed.
        /// </summary>
        public long MaximumBytesPerSecond { get; private set; }

    }
}
