/*
 * Codebase is the file name joined to the manifest's PackageDirectory; a .deploy suffix is tried
 * when the plain file is missing.
 */
namespace Updater.Manifest
{
    public class Package
    {
        public string Codebase { get; set; }
        public string Hash { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public string ProductName { get; set; }
        public string AppStartUp { get; set; }
        public AssemblyIdentity AssemblyIdentity { get; set; }
    }
}
