/*
 * PackageDirectory is the folder searched for package codebases, and BrandPackage counts only when
 * Description.HasBrandPackage is set; ManifestFile appears in validation errors.
 */
namespace Updater.Manifest
{
    /// <summary>
    /// What InstallationManifestReader reads from a release's manifest XML.
    /// </summary>
    public class InstallationManifest
    {
        public string ManifestFile { get; set; }
        public string PackageDirectory { get; set; }
        public string Version { get; set; }
        public Identity Identity { get; set; }
        public Description Description { get; set; }
        public Package BasePackage { get; set; }
        public Package BrandPackage { get; set; }
        public string InstallLocation { get; set; }
    }
}
