using System;
using System.IO;
using Updater.Exceptions;
using Updater.Manifest;
using Xunit;

namespace Updater.Tests
{
    public class ManifestTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose
        /// deletes.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "updater-tests", Guid.NewGuid().ToString("N"));

        [Fact]
        public void ReaderReadsTheReleaseManifest()
        {
            InstallationManifest manifest = new InstallationManifestReader().ReadFromXml(SampleRelease.Create(_directory, "6.3.0.12"));

            // PackageDirectory is the folder holding the manifest.
            Assert.Equal(_directory, manifest.PackageDirectory);
            Assert.Equal("MELTANO ONE", manifest.Identity.Name);
            Assert.Equal(new Version(6, 3, 0, 12), manifest.Identity.Version);
            // The root keeps the backslash as written in the manifest.
            Assert.Equal(@"MELTANO Wealth\Install", manifest.Description.Root);
            Assert.Equal("Prod", manifest.Description.Environment);
            Assert.True(manifest.Description.HasBrandPackage);
            Assert.Equal("MELTANO ONE_6_3_0_12_base.zip", manifest.BasePackage.Codebase);
            // The size is read from the package attribute, not measured from the zip.
            Assert.Equal(600, manifest.BasePackage.Size);
            Assert.Equal("MELTANO ONE.exe", manifest.BasePackage.AssemblyIdentity.Name);
            Assert.Equal("MELTANO T1 Brand", manifest.BrandPackage.ProductName);
        }

        [Fact]
        public void ReaderRejectsAMissingManifest()
        {
            Assert.Throws<InvalidInstallManifestException>(() => new InstallationManifestReader().ReadFromXml(Path.Combine(_directory, "none.xml")));
        }

        [Fact]
        public void HelperPlacesTheReleaseAndItsCommands()
        {
            InstallationManifest manifest = new InstallationManifestReader().ReadFromXml(SampleRelease.Create(_directory, "6.3.0.12"));
            // The manifest root is resolved under LocalApplicationData.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"MELTANO Wealth\Install");

            Assert.Equal(root, ManifestHelper.InstallationRootDirectory(manifest));
            // The version folder is the identity name plus the version with dots turned into
            // underscores.
            Assert.Equal(Path.Combine(root, "MELTANO ONE_6_3_0_12"), ManifestHelper.InstallationDirectory(manifest));
            Assert.Equal(Path.Combine(root, "MELTANO ONE_6_3_0_12", "MELTANO ONE.exe"), ManifestHelper.InstallationEntryPoint(manifest));
            Assert.Equal(Path.Combine(root, "Packages"), ManifestHelper.InstallationPackageDirectory(manifest));
            Assert.Equal("\"" + Path.Combine(root, "updater.exe") + "\" /uninstall \"MELTANO ONE\"", ManifestHelper.UninstallCommand(manifest));
            Assert.Equal(ManifestHelper.UninstallCommand(manifest) + " /silent", ManifestHelper.QuietUninstallCommand(manifest));
            Assert.Equal("MELTANOWealth.MELTANOONE", ManifestHelper.AppUserModelId(manifest));
        }

        [Fact]
        public void PackagesAreFoundUnderTheirDeployNameAndAMissingOneFailsValidation()
        {
            InstallationManifest manifest = new InstallationManifestReader().ReadFromXml(SampleRelease.Create(_directory, "6.3.0.12", deploy: true));

            // The manifest's codebase has no suffix; the ".deploy" file present on disk is the
            // path returned.
            Assert.Equal(Path.Combine(_directory, "MELTANO ONE_6_3_0_12_base.zip.deploy"), ManifestHelper.PackageFileName(manifest, manifest.BasePackage));
            Assert.True(ManifestHelper.ValidatePackages(manifest));

            // Every package must exist for validation to pass; removing the brand zip alone fails
            // it.
            File.Delete(Path.Combine(_directory, "MELTANO ONE_6_3_0_12_brand.zip.deploy"));
            Assert.False(ManifestHelper.ValidatePackages(manifest));
        }

        public void Dispose()
        {
            if (Directory.Exists(_directory))
            {
                Directory.Delete(_directory, true);
            }
        }
    }
}
