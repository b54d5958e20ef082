using System.IO;
using Ionic.Zip;
using Xunit;

namespace Updater.Tests
{
    [Collection(VendorServer.Collection)]
    public class UpgradeTests
    {
        [Fact]
        public void UpgradeInstallsTheLocalReleaseOfThatVersion()
        {
            using (var sandbox = Installed("6.3.0.12"))
            {
                SampleRelease.Create(Path.Combine(sandbox.InstallRoot, "Packages", "MELTANO ONE_6_3_0_13"), "6.3.0.13", deploy: true);

                // The root copy that the install placed runs the upgrade and stays whole.
                Assert.Equal(0, sandbox.RunExe(sandbox.Root, sandbox.RootUpdater, "/upgrade", "6.3.0.13", "/productid", "MELTANO ONE", "/silent"));

                AssertUpgradedTo(sandbox, "6.3.0.13");
                Assert.Equal(new FileInfo(Sandbox.UpdaterExe).Length, new FileInfo(sandbox.RootUpdater).Length);
            }
        }

        [Fact]
        public void UpgradeDownloadsTheReleaseTheServerAssigns()
        {
            using (var sandbox = Installed("6.3.0.12"))
            {
                VendorServer.SetUsers("alice", "6.3.0.21", false);
                VendorServer.Publish("6.3.0.21");

                Assert.Equal(0, sandbox.RunExe(sandbox.Root, sandbox.RootUpdater, "/upgrade", "6.3.0.21", "/productid", "MELTANO ONE",
                    "/checkserver", "/token", VendorServer.SignIn(), "/silent"));

                AssertUpgradedTo(sandbox, "6.3.0.21");
                Assert.True(File.Exists(Path.Combine(sandbox.InstallRoot, "Packages", "MELTANO ONE_6_3_0_21", "MELTANO ONE_6_3_0_21_base.zip")));
            }
        }

        [Fact]
        public void AnAssignedReleaseThatFailsToDownloadIsNotInstalled()
        {
            using (var sandbox = Installed("6.3.0.12"))
            {
                VendorServer.SetUsers("alice", "6.3.0.22", false);
                VendorServer.Publish("6.3.0.22");
                File.Delete(Path.Combine(VendorServer.Root, "packages", "MELTANO ONE_6_3_0_22", "MELTANO ONE_6_3_0_22_base.zip.deploy"));

                sandbox.Run(sandbox.Root, "/upgrade", "6.3.0.22", "/productid", "MELTANO ONE", "/checkserver", "/token", VendorServer.SignIn(), "/silent");

                // The upgrade is not handed the manifest whose package is missing.
                Assert.Contains("Upgrade: installationManifest= and", sandbox.Log);
                Assert.Equal("6.3.0.12", sandbox.UninstallEntry("MELTANO ONE")["DisplayVersion"]);
            }
        }

        [Fact]
        public void AReleaseWithoutItsEntryPointLeavesNoStaleShortcut()
        {
            using (var sandbox = Installed("6.3.0.12"))
            {
                string release = Path.Combine(sandbox.InstallRoot, "Packages", "MELTANO ONE_6_3_0_13");
                SampleRelease.Create(release, "6.3.0.13", deploy: true);
                using (var zip = ZipFile.Read(Path.Combine(release, "MELTANO ONE_6_3_0_13_base.zip.deploy")))
                {
                    zip.RemoveEntry("MELTANO ONE.exe");
                    zip.Save();
                }

                sandbox.Run(sandbox.Root, "/upgrade", "6.3.0.13", "/productid", "MELTANO ONE", "/silent");

                // The desktop link to the old version has no new target: it is removed.
                Assert.Empty(Directory.GetFiles(sandbox.Desktop));
            }
        }

        [Fact]
        public void AVersionThatNoSourceHasInstallsNothing()
        {
            using (var sandbox = Installed("6.3.0.12"))
            {
                // 6.3.0.1 is only the start of the local release's version.
                SampleRelease.Create(Path.Combine(sandbox.InstallRoot, "Packages", "MELTANO ONE_6_3_0_13"), "6.3.0.13", deploy: true);

                Assert.Equal(0, sandbox.Run(sandbox.Root, "/upgrade", "6.3.0.1", "/productid", "MELTANO ONE", "/silent"));

                Assert.False(Directory.Exists(sandbox.VersionFolder("6.3.0.1")));
                Assert.False(Directory.Exists(sandbox.VersionFolder("6.3.0.13")));
                Assert.True(Directory.Exists(sandbox.VersionFolder("6.3.0.12")));
                Assert.Equal("6.3.0.12", sandbox.UninstallEntry("MELTANO ONE")["DisplayVersion"]);
                Assert.Contains("Manifest doesn't exist", sandbox.Log);
            }
        }

        [Fact]
        public void UpgradeOfAProductThatIsNotInstalledFails()
        {
            using (var sandbox = new Sandbox())
            {
                Assert.NotEqual(0, sandbox.Run(sandbox.Root, "/upgrade", "6.3.0.13", "/productid", "MELTANO ONE", "/silent"));

                Assert.Contains("Exception in Program.Run", sandbox.Log);
            }
        }

        private static Sandbox Installed(string version)
        {
            var sandbox = new Sandbox();
            sandbox.InstallSample(version);
            return sandbox;
        }

        private static void AssertUpgradedTo(Sandbox sandbox, string version)
        {
            Assert.Equal("entry point " + version, File.ReadAllText(Path.Combine(sandbox.VersionFolder(version), "MELTANO ONE.exe")));
            Assert.False(Directory.Exists(sandbox.VersionFolder("6.3.0.12")));
            Assert.Equal(version, sandbox.UninstallEntry("MELTANO ONE")["DisplayVersion"]);
            Assert.Equal(new[] { Path.Combine(sandbox.Desktop, "MELTANO T1 Brand.lnk") }, Directory.GetFiles(sandbox.Desktop));
        }
    }
}
