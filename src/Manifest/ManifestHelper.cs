using System;
using System.IO;
using Updater.Log;
using Updater.Utility;

namespace Updater.Manifest
{
    /// <summary>
    /// Where a manifest's release lives on disk and how it is registered. The root folder under
    /// LocalApplicationData holds updater.exe, one folder per installed version and Packages.
    /// </summary>
    public static class ManifestHelper
    {
        private const string UpdaterExecutable = "updater.exe";

        public static string InstallationRootDirectory(InstallationManifest manifest)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), manifest.Description.Root);
        }

        /// <summary>
        /// The version folder, e.g. "MELTANO ONE_6_3_0_12": it starts with the identity name,
        /// which uninstall matches, and carries the version with underscores, which the package
        /// search matches.
        /// </summary>
        public static string InstallationDirectory(InstallationManifest manifest)
        {
            string version = manifest.Identity.Version.ToString().Replace('.', '_');
            return Path.Combine(InstallationRootDirectory(manifest), manifest.Identity.Name + "_" + version);
        }

        public static string InstallationEntryPoint(InstallationManifest manifest)
        {
            return Path.Combine(InstallationDirectory(manifest), manifest.BasePackage.AssemblyIdentity.Name);
        }

        public static string InstallationPackageDirectory(InstallationManifest manifest)
        {
            return Path.Combine(InstallationRootDirectory(manifest), Constants.PackageDirectory);
        }

        /// <summary>
        /// The package named by its codebase beside the manifest, or its ".deploy" copy when only
        /// that exists, as in a published release folder.
        /// </summary>
        public static string PackageFileName(InstallationManifest manifest, Package package)
        {
            string file = Path.Combine(manifest.PackageDirectory ?? string.Empty, package.Codebase);
            if (!File.Exists(file) && File.Exists(file + ".deploy"))
            {
                return file + ".deploy";
            }
            return file;
        }

        public static bool ValidatePackages(InstallationManifest manifest)
        {
            bool valid = ValidatePackage(manifest, manifest.BasePackage);
            if (manifest.Description.HasBrandPackage)
            {
                valid = ValidatePackage(manifest, manifest.BrandPackage) && valid;
            }
            return valid;
        }

        private static bool ValidatePackage(InstallationManifest manifest, Package package)
        {
            if (package == null || string.IsNullOrEmpty(package.Codebase))
            {
                Logger.Error("ValidatePackages: the manifest {0} names no package", manifest.ManifestFile);
                return false;
            }

            string file = PackageFileName(manifest, package);
            if (!File.Exists(file))
            {
                Logger.Error("ValidatePackages: package {0} does not exist", file);
                return false;
            }
            return true;
        }

        public static string UninstallCommand(InstallationManifest manifest)
        {
            string updater = Path.Combine(InstallationRootDirectory(manifest), UpdaterExecutable);
            return string.Format("\"{0}\" {1} \"{2}\"", updater, Constants.UninstallSwitch, manifest.Identity.Name);
        }

        public static string QuietUninstallCommand(InstallationManifest manifest)
        {
            return UninstallCommand(manifest) + " /silent";
        }

        /// <summary>
        /// In KB, as the uninstall entry's EstimatedSize expects.
        /// </summary>
        public static int EstimatedInstallSize(InstallationManifest manifest)
        {
            return (int)FileHelper.GetDirectorySize(InstallationDirectory(manifest));
        }

        /// <summary>
        /// The same id for every version of a product, so shortcuts and the running app share one
        /// taskbar entry. An AppUserModelID has no spaces.
        /// </summary>
        public static string AppUserModelId(InstallationManifest manifest)
        {
            return (manifest.Description.Publisher + "." + manifest.Identity.Name).Replace(" ", string.Empty);
        }

        public static string UninstallClickOnceRootDirectory(string product)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Constants.TopLevelApplicationDirectory, Constants.ApplicationInstallDirectory,
                Constants.UninstallClickOnceDirectory, product);
        }
    }
}
