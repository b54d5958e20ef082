/*
 * HasBrandPackage decides whether ManifestHelper.ValidatePackages also checks BrandPackage; Root
 * names the install folder under LocalApplicationData.
 */
namespace Updater.Manifest
{
    public class Description
    {
        public string Publisher { get; set; }
        public string Product { get; set; }
        public string Root { get; set; }
        public string SupportUrl { get; set; }
        public string ErrorUrl { get; set; }
        public bool HasBrandPackage { get; set; }
        public string Environment { get; set; }
    }
}
