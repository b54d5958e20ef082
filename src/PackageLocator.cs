/*
 * Finds the install package for a requested version before an upgrade, trying a network share
 * first, then local folders, then the update server. The constructor parses the target as a
 * Version and reads the installed product's registration data: install folder, update URL, install
 * source and manifest file name. ResolvePackage picks the route from the update location and the
 * install source. Every folder probe goes through GetManifest, whose success records the manifest
 * path in _newPackageManifest and may switch _currentManifestName to its ".deploy" variant. The
 * update-check result reaches the remote status at most once per locator, through
 * SendCheckingForUpdateComplete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Updater.Log;
using Updater.Remoting;
using Updater.Shell;
using Updater.Utility;
using Updater.Win32;

namespace Updater
{
    internal class PackageLocator
    {
        private string _target;
        private bool _hasUdwUpdateLocation;
        private string _udwUpdateLocation;
        private string _installLocation;
        private bool _checkServer;
        private Version _version;
        private string _packageId;
        /// <summary>
        /// Full path or URL of the manifest found so far; each successful probe, copy or download
        /// overwrites it, so the last success wins.
        /// </summary>
        private string _newPackageManifest;
        private string _urlUpdateInfo;
        /// <summary>
        /// File name of the installed manifest, joined to each candidate folder; replaced by its
        /// alternative name once that one is found.
        /// </summary>
        private string _currentManifestName;
        private RemoteStatus _remoteStatus;
        private string _environment;
        private string _sessionToken;
        private InstallationProgress _progress;
        /// <summary>
        /// Folder or file the product was installed from; a second place to search, and on its own
        /// enough to make ResolvePackage take the network route.
        /// </summary>
        private string _installSourceLocation;
        private bool _checkForUpdateComplete;
        public PackageLocator(string target, string packageId, bool hasUdwUpdateLocation, string udwUpdateLocation,
            bool checkServer, string environment, string sessionToken, InstallationProgress progress, RemoteStatus remoteStatus)
        {
            // A target that is not a version string leaves _version null and is kept in _target
            // instead.
            try
            {
                _version = new Version(target);
            }
            catch (Exception)
            {
                _target = target;
            }

            _hasUdwUpdateLocation = hasUdwUpdateLocation;
            _udwUpdateLocation = udwUpdateLocation;
            _checkServer = checkServer;

            _packageId = packageId;
            _urlUpdateInfo = AddRemoveProgramHelper.CurrentURLUpdateInfo(_packageId);
            _installLocation = AddRemoveProgramHelper.CurrentInstallDirectory(_packageId);
            _installSourceLocation = AddRemoveProgramHelper.CurrentInstallSourceLocation(_packageId);
            _currentManifestName = Path.GetFileName(AddRemoveProgramHelper.CurrentInstallSource(_packageId));

            // Handle brand names
            if (_version != null)
            {
                // currentManifestName is "Minerex ONE ..." Or "MELTANO ONE ..." Which should we use?
                _currentManifestName = _version >= new Version(6, 3)
                    ? _currentManifestName.Replace("Minerex ONE", "MELTANO ONE")
                    : _currentManifestName.Replace("MELTANO ONE", "Minerex ONE");
            }

            _remoteStatus = remoteStatus;
            _progress = progress;
            _environment = environment;
            _sessionToken = sessionToken;
        }

        /// <summary>
        /// Searches a network location when the update location or install source is a network
        /// path, and searches locally only when the location is neither network nor web. The server
        /// is asked when nothing was found and the location is a web address or _checkServer is
        /// set. A network hit is copied to the local drive, and the share path becomes
        /// initialManifestLocation. patchVersion is read from _version first, so the target must
        /// have parsed.
        /// </summary>
        public PackageLocationInformation ResolvePackage()
        {
            string patchVersion = _version.ToString();
            string licenseAgreementUrl = string.Empty;

            _remoteStatus.CheckingForUpdate();

            string updateLocation = _installLocation;
            bool locationFound = false;

            // An explicit update location replaces the install folder; environment variables in
            // it, such as %LOCALAPPDATA%, are expanded first.
            if (_hasUdwUpdateLocation)
            {
                updateLocation = Environment.ExpandEnvironmentVariables(_udwUpdateLocation);
            }

            // Find the package
            bool isWebUpdate = HttpUtility.IsWebLocation(updateLocation);
            bool isNetWorkUpdate = IsNetWorkUpdate(updateLocation);

            Logger.Info("isNetworkUpdate is {0}", isNetWorkUpdate);
            Logger.Info("isWebUpdate is {0}", isWebUpdate);
            Logger.Info("_hasUdwUpdateLocation is {0}", _hasUdwUpdateLocation);

            string initialManifestLocation = null;
            Logger.Info("ResolvePackage updateLocation={0}", updateLocation);

            if (isNetWorkUpdate)
            {
                locationFound = ResolveNetworkInstallation(updateLocation);

                if (locationFound)
                {
                    SendCheckingForUpdateComplete(locationFound, _newPackageManifest);

                    // copy the package from network drive to local drive
                    initialManifestLocation = _newPackageManifest;

                    Logger.Info("ResolvePackage : Found Network install _newPackageManifest={0}", _newPackageManifest);

                    // A successful copy replaces _newPackageManifest with the local copy;
                    // otherwise the share path stays.
                    CopyPackageToLocalDrive(_newPackageManifest);
                }
            }

            // A network update never falls into the local search, even after a network miss; it
            // can still reach the server below.
            if (isNetWorkUpdate == false && isWebUpdate == false)
            {
                Logger.Info("Executing ResolveLocalInstallation.");
                locationFound = ResolveLocalInstallation(updateLocation);
            }

            if (locationFound)
            {
                Logger.Info("Executing SendCheckingForUpdateComplete.");
                SendCheckingForUpdateComplete(locationFound, _newPackageManifest);

                Logger.Info("ResolvePackage : Found Local install _newPackageManifest={0}", _newPackageManifest);
            }

            // Not found locally, check web server if enabled
            if (!locationFound)
            {
                // The server is the last resort: a web update location always asks it, any other
                // location only when _checkServer is set.
                if (isWebUpdate || _checkServer)
                {
                    Logger.Info("_checkServer is {0}", _checkServer);

                    // returns server install info
                    locationFound = ResolveAndDownloadWebInstallation(ref initialManifestLocation);
                }
            }

            PackageLocationInformation installation = new PackageLocationInformation(locationFound,
                                                                    string.Empty, 0, _newPackageManifest, patchVersion,
                                                                    licenseAgreementUrl, initialManifestLocation, 0);

            // Reports a miss only when no earlier call reported; after a hit the once-only guard
            // drops it.
            SendCheckingForUpdateComplete(locationFound, _newPackageManifest);
            Logger.Info("ResolvePackage :  _newPackageManifest={0}", _newPackageManifest);
            return installation;
        }

        /// <summary>
        /// Reports at most once per locator; a call whose URL is a legacy ClickOnce URL reports
        /// nothing and leaves the slot unused.
        /// </summary>
        void SendCheckingForUpdateComplete(bool found, string url)
        {
            if (!PackageLocationInformation.IsLegacyClickonceUrl(url))
            {
                if (_checkForUpdateComplete == false)
                {
                    _checkForUpdateComplete = true;
                    _remoteStatus.CheckingForUpdateComplete(found, _version);
                }
            }
        }

        /// <summary>
        /// A product installed from a share takes the network route even when the update location
        /// itself is local.
        /// </summary>
        private bool IsNetWorkUpdate(string updateLocation)
        {
            if (Win32Util.PathIsNetworkPath(updateLocation))
            {
                return true;
            }

            if (Win32Util.PathIsNetworkPath(_installSourceLocation))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the update location first, then steps up from the install source: a folder is
        /// used as is, a file gives its folder, and the parent of that folder is searched. Example:
        /// \\server\share\pkg\6_3_0_1\setup.exe gives \\server\share\pkg\6_3_0_1, so
        /// \\server\share\pkg is searched. Any exception, such as File.GetAttributes on a source
        /// path that no longer exists, counts as not found.
        /// </summary>
        private bool ResolveNetworkInstallation(string updateLocation)
        {
            try
            {
                // test if this updatelocation is a package
                if (GetManifest(updateLocation, true))
                {
                    return true;
                }

                // test if _installSourceLocation is zip or an actual deploy
                if (string.IsNullOrEmpty(_installSourceLocation))
                {
                    return false;
                }

                string directoryName = null;

                // Check install to see if its folder or assume its a file
                if ((File.GetAttributes(_installSourceLocation) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    directoryName = _installSourceLocation;
                }
                else
                {
                    directoryName = Path.GetDirectoryName(_installSourceLocation);
                }

                if (string.IsNullOrEmpty(directoryName))
                {
                    return false;
                }

                if (Directory.Exists(directoryName))
                {
                    DirectoryInfo dir = Directory.GetParent(directoryName);
                    return GetManifest(dir.ToString(), true);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in ResolveNetworkInstallation");
                return false;
            }

            return false;
        }

        /// <summary>
        /// Search order: the update location (replaced, for 6.3 and later without an explicit
        /// location, by a fixed folder under local application data), the registered update URL,
        /// the parent of the install source folder, and last the legacy hybrid layout.
        /// </summary>
        private bool ResolveLocalInstallation(string updateLocation)
        {
            // Handle change of directory in 6.3
            if (_version != null)
            {
                if (_version >= new Version(6, 3) && !_hasUdwUpdateLocation)
                {
                    updateLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.latestLocalPackageDir);
                }
            }

            // Test if update location is a package
            bool located = GetManifest(updateLocation, false);

            if (!located)
            {
                // The update URL is treated as a folder path; one that Directory.Exists rejects,
                // such as a web URL, makes GetManifest fall back to its default folders.
                located = GetManifest(_urlUpdateInfo, false);
            }

            if (located)
            {
                return true;
            }


            if (string.IsNullOrEmpty(_installSourceLocation))
            {
                return false;
            }

            // Test for -latest- package
            if (Directory.Exists(_installSourceLocation))
            {
                DirectoryInfo dir = Directory.GetParent(_installSourceLocation);
                if (GetManifest(dir.ToString(), false))
                {
                    return true;
                }
            }

            if (FindLegacyClickonceHybridInstallation())
            {
                return true;
            }

            return false;
        }


        private bool FindLegacyClickonceHybridInstallation()
        {
            if (_version.Major >= 6)
            {
                return false;
            }


            string projectDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            projectDir = Path.Combine(projectDir, "T1SmartInstall");

            Logger.Info("Searching for old hybrid installer files in {0}", projectDir);

            var applicationFilesDir = FileHelper.FindDirectory(projectDir, Constants.ApplicationFiles, false);

            if (String.IsNullOrEmpty(applicationFilesDir))
            {
                Logger.Info("No Application Files directory found in {0}", projectDir);
                return false;
            }

            var versionDirectoryName = String.Format("{0}_{1}_{2}_{3}", _version.Major, _version.Minor, _version.Build, _version.Revision);

            Logger.Info("Searching for directory {0} in {1}", versionDirectoryName, applicationFilesDir);

            var directoryName = FileHelper.FindDirectory(applicationFilesDir, versionDirectoryName, true);

            // A folder that only contains the version as part of another build's is not it.
            if (String.IsNullOrEmpty(directoryName) || !ContainsVersion(Path.GetFileName(directoryName), versionDirectoryName))
            {
                Logger.Info("Directory {0} not found", versionDirectoryName);
                return false;
            }

            var target = Directory.GetParent(applicationFilesDir).ToString();

            Logger.Info("Copy *.application files from {0} to {1}", directoryName, target);

            FileHelper.CopyFiles(directoryName, target, "*.application", true);

            _newPackageManifest = FileHelper.FindFile(target, "Minerex ONE 2008 Full All*.*");

            Logger.Info("Package manifest set to {0}", _newPackageManifest);

            return !String.IsNullOrEmpty(_newPackageManifest);
        }

        /// <summary>
        /// Looks for the version's release folder under location, falling back in turn to three
        /// default install roots, then checks it for the current manifest name or its .deploy
        /// variant. The fallback runs for every caller, so a network or URL probe can succeed from
        /// a local default root.
        /// </summary>
        private bool GetManifest(string location, bool copyPackage)
        {
            string directory = FindReleaseInDirectory(location);

            // fallback to default locations
            if (!Directory.Exists(directory))
            {
                directory = FindReleaseInDirectory(Constants.LatestHybridInstallDir);
                if (!Directory.Exists(directory))
                {
                    directory = FindReleaseInDirectory(Constants.T1SmartInstallDir);
                    if (!Directory.Exists(directory))
                    {
                        directory = FindReleaseInDirectory(Constants.TRSmartInstallDir);
                    }
                }
            }

            // Both probes use the same folder; the alternative is tried only when the current name
            // is absent.
            return IsManifestFileExist(directory) || IsManifestFileExist(directory, GetAlternativeManifestName(_currentManifestName));
        }

        /// <summary>
        /// Toggles the .deploy suffix: Setup.application becomes Setup.application.deploy, and
        /// Setup.exe.deploy becomes Setup.exe; only the first occurrence is removed.
        /// </summary>
        private string GetAlternativeManifestName(string manifestName)
        {
            var deploy = ".deploy";

            if (!manifestName.Contains(deploy))
            {
                return manifestName + deploy;
            }
            else
            {
                return manifestName.Remove(manifestName.IndexOf(deploy), deploy.Length);
            }
        }

        private bool IsManifestFileExist(string installDirectory)
        {
            return IsManifestFileExist(installDirectory, _currentManifestName);
        }

        /// <summary>
        /// On success records the full path and the matched name, which later probes then use; an
        /// empty folder or any exception returns false with no state changed.
        /// </summary>
        private bool IsManifestFileExist(string installDirectory, string manifestName)
        {   
            try
            {
                if (String.IsNullOrEmpty(installDirectory))
                {
                    return false;
                }

                string newManifest = Path.Combine(installDirectory, manifestName);
                Logger.Info("Checking the manifest file at ={0}", newManifest);
                if (File.Exists(newManifest))
                {
                    _newPackageManifest = newManifest;
                    _currentManifestName = manifestName;
                    return true;
                }

                return false;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "IsManifestFileExist: failed: {0}", exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Asks the server for the assigned package. Returns whether the server offered one and,
        /// unless it is a legacy ClickOnce URL, its download succeeded; when the download fails,
        /// _newPackageManifest keeps its earlier value.
        /// </summary>
        private bool ResolveAndDownloadWebInstallation(ref string initialManifestLocation)
        {
            Logger.Info("Checking server for installation package");

            UserMappedInformationService service = 
                new UserMappedInformationService(_sessionToken, _environment);

            PackageLocationInformation info = service.CheckServerForInstallPackage();

            bool found = info.Available;
            if (info.Available)
            {
                // download server install
                PackageDownloader downloader = new PackageDownloader(_progress, _remoteStatus);

                // A legacy ClickOnce package is not downloaded: its URL serves as the manifest,
                // and found stays as the server reported.
                if (info.IsLegacyClickonceInstallation)
                {
                    _newPackageManifest = info.Url;
                }
                else
                {
                    // Set before the download, so the caller gets the server URL even when the
                    // download fails.
                    initialManifestLocation = info.Url;
                    found = downloader.Download(info.Url, info.AssignedVersion, info.MaximumBytesPerSecond);
                    if (found)
                    {
                        _newPackageManifest = downloader.PackageManifest;
                    }
                }
                SendCheckingForUpdateComplete(found, info.Url);

                Logger.Info("PackageLocater : Found server Install _newPackageManifest={0}", _newPackageManifest);


            }

            return found;
        }

        private string FindReleaseInDirectory(string rootDirectory)
        {
            try
            {
                Logger.Info("Searching {0} for assigned version {1}", rootDirectory, _version);

                if (!Directory.Exists(rootDirectory))
                {
                    Logger.Info("Directory {0} doesn't exist, version not found.", rootDirectory);

                    return string.Empty;
                }

                Directory.GetDirectories(rootDirectory);

                string versionString = _version.ToString();

                versionString = versionString.Replace('.', '_');

                // Only the last name of rootDirectory is tested here, while the deploy search
                // below tests the whole folder path.
                if (ContainsVersion(Path.GetFileName(rootDirectory), versionString))
                {
                    Logger.Info("Found version {0} at {1}.", _version, rootDirectory);

                    return rootDirectory;
                }

                var files = Directory.GetFiles(rootDirectory, "*.deploy", SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    var parentDir = Path.GetDirectoryName(file);

                    // The version must stand whole in the path, so "6_3_0_1" does not match a
                    // folder for "6_3_0_12", nor "6_3_0" one for "6_3_0_12".
                    if(parentDir!=null && ContainsVersion(parentDir, versionString))
                    {
                        Logger.Info("Found version {0} at {1}.", _version, parentDir);

                        return parentDir;
                    }
                }

                return String.Empty;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "FindReleaseInDirectory: failed: {0}", ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// True when path holds the version string with no further digit or version part
        /// around it.
        /// </summary>
        private static bool ContainsVersion(string path, string versionString)
        {
            // Escape keeps the version literal. The lookbehind rejects 16_3_0_1 for 6_3_0_1; an
            // underscore followed by a non-digit, as in 6_3_0_1_old, still matches.
            return Regex.IsMatch(path, "(?<![0-9])" + Regex.Escape(versionString) + "(?![0-9]|_[0-9])");
        }

        /// <summary>
        /// Copies the share package through the same downloader used for server packages, passing
        /// the located version; only a successful copy replaces _newPackageManifest.
        /// </summary>
        private bool CopyPackageToLocalDrive(string remotePackageLocation)
        {
            PackageDownloader localCopier = new PackageDownloader(_progress, _remoteStatus);
            bool success = localCopier.Download(remotePackageLocation, _version.ToString(), 0);
            if (success)
            {
                _newPackageManifest = localCopier.PackageManifest;
            }

            return success;
        }
    }
}
