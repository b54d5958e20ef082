using System.IO;
using System.Linq;
using System.Windows.Forms;
using Updater.Shell;
using Updater.UI;
using Xunit;

namespace Updater.Tests
{
    public class InstallTests
    {
        [Fact]
        public void InstallPlacesTheReleaseShortcutAndUninstallEntry()
        {
            using (var sandbox = new Sandbox())
            {
                string release = Path.Combine(sandbox.Root, "release");
                SampleRelease.Create(release, "6.3.0.12");

                // The exit code stays zero even though the pipe cannot be opened.
                Assert.Equal(0, sandbox.Run(release, "/install", SampleRelease.Manifest, "/silent", "/pipe", "net.pipe://localhost/updater"));

                // Mono has no net.pipe channel: the install goes on without the client.
                Assert.Contains("Failed to open pipe net.pipe://localhost/updater", sandbox.Log);
                string installed = sandbox.VersionFolder("6.3.0.12");
                Assert.True(File.Exists(Path.Combine(installed, "MELTANO ONE.exe")));
                Assert.True(File.Exists(Path.Combine(installed, "lib", "core.dll")));
                // The brand zip's contents land under Branding.
                Assert.True(File.Exists(Path.Combine(installed, "Branding", "app.ico")));
                // Only the config from Environment/Prod in the base zip is kept, matching the
                // manifest's environment; the QA one would read "qa".
                Assert.Equal("prod", File.ReadAllText(Path.Combine(installed, "settings.config")));
                // The updater is placed both in the version folder and at the install root.
                Assert.True(File.Exists(Path.Combine(installed, "updater.exe")));
                Assert.True(File.Exists(Path.Combine(installed, "InstallationDate.txt")));
                Assert.True(File.Exists(sandbox.RootUpdater));

                // The shortcut takes the brand package's product name, not the identity name.
                using (var link = new ShellLink(Path.Combine(sandbox.Desktop, "MELTANO T1 Brand.lnk")))
                {
                    Assert.Equal(Path.Combine(installed, "MELTANO ONE.exe"), Normalize(link.Target));
                    Assert.Equal(installed, Normalize(link.WorkingDirectory));
                    Assert.Equal(Path.Combine(installed, "Branding", "app.ico"), Normalize(link.IconPath));
                    // Publisher and identity name with spaces removed: "MELTANO Wealth" and
                    // "MELTANO ONE" give "MELTANOWealth.MELTANOONE".
                    Assert.Equal("MELTANOWealth.MELTANOONE", link.GetAppUserModelId());
                }

                var entry = sandbox.UninstallEntry("MELTANO ONE");
                Assert.Equal("MELTANO T1 Brand", entry["DisplayName"]);
                Assert.Equal("6.3.0.12", entry["DisplayVersion"]);
                Assert.Equal(installed, Normalize(entry["InstallLocation"]));
                string updater = sandbox.RootUpdater;
                // The uninstall commands use the root updater, not the copy in the version folder.
                Assert.Equal("\"" + updater + "\" /uninstall \"MELTANO ONE\"", Normalize(entry["UninstallString"]));
                Assert.Equal("\"" + updater + "\" /uninstall \"MELTANO ONE\" /silent", Normalize(entry["QuietUninstallString"]));
                // InstallSource is the manifest copied into the version folder;
                // InstallSourceLocation is the release folder exactly as given, so it is compared
                // without Normalize.
                Assert.Equal(Path.Combine(installed, SampleRelease.Manifest), Normalize(entry["InstallSource"]));
                Assert.Equal(release, entry["InstallSourceLocation"]);
                // Without /clickonce the type is "Hybrid"; with it, "ClickOnce" (see
                // ClickOnceUpgradeRemovesTheLegacyInstall).
                Assert.Equal("Hybrid", entry["installationType"]);
                Assert.Equal("Prod", entry["environment"]);
                Assert.NotNull(sandbox.RegistryKey(@"SOFTWARE\Classes\MELTANO-ONE-launcher\shell\open\command"));
            }
        }

        [Fact]
        public void AnInstallInAnotherLanguageCompletes()
        {
            using (var sandbox = new Sandbox())
            {
                // The runtime looks for resources of that language, which are not embedded.
                sandbox.Variables["LANG"] = "de_DE.UTF-8";
                sandbox.InstallSample("6.3.0.12");

                Assert.NotNull(sandbox.RegistryKey(@"SOFTWARE\Classes\MELTANO-ONE-launcher\shell\open\command"));
                Assert.True(File.Exists(Path.Combine(sandbox.VersionFolder("6.3.0.12"), "InstallationDate.txt")));
            }
        }

        [Fact]
        public void AMissingPackageInstallsNothing()
        {
            using (var sandbox = new Sandbox())
            {
                string release = Path.Combine(sandbox.Root, "release");
                SampleRelease.Create(release, "6.3.0.12");
                File.Delete(Path.Combine(release, "MELTANO ONE_6_3_0_12_brand.zip"));

                // Still exit code zero; the missing package must stop the install before any
                // folder, entry or shortcut is written.
                Assert.Equal(0, sandbox.Run(release, "/install", SampleRelease.Manifest, "/silent"));

                Assert.False(Directory.Exists(sandbox.VersionFolder("6.3.0.12")));
                Assert.Null(sandbox.UninstallEntry("MELTANO ONE"));
                Assert.Empty(Directory.GetFiles(sandbox.Desktop));
                Assert.Contains("MELTANO ONE_6_3_0_12_brand.zip does not exist", sandbox.Log);
            }
        }

        [Fact]
        public void ClickOnceUpgradeRemovesTheLegacyInstall()
        {
            using (var sandbox = new Sandbox())
            {
                string release = Path.Combine(sandbox.Root, "release");
                SampleRelease.Create(release, "6.3.0.12");
                // Three traces of a legacy ClickOnce install signed with the production key:
                // uninstall entry, desktop appref-ms and app store folder.
                sandbox.WriteRegistryKey(CleanupClickOnceTests.UninstallKey + "prod-entry", CleanupClickOnceTests.Entry(CleanupClickOnceTests.ProductionKey));
                string appref = Path.Combine(sandbox.Desktop, "Minerex ONE 5.0.appref-ms");
                // appref-ms files are written as UTF-16, hence Encoding.Unicode.
                File.WriteAllText(appref, "https://install.product.example/Minerex ONE.application#Minerex ONE.application, Culture=neutral, PublicKeyToken=" + CleanupClickOnceTests.ProductionKey, System.Text.Encoding.Unicode);
                string store = Path.Combine(sandbox.LocalAppData, "Apps", "2.0", "X1", "Y2", "mine..tion_" + CleanupClickOnceTests.ProductionKey + "_0005.0009_0a1b2c3d4e5f6a7b");
                Directory.CreateDirectory(store);

                // /clickonce is what makes the install remove the legacy traces.
                Assert.Equal(0, sandbox.Run(release, "/install", SampleRelease.Manifest, "/clickonce", "/silent"));

                Assert.Null(sandbox.UninstallEntry("prod-entry"));
                Assert.False(File.Exists(appref));
                Assert.False(Directory.Exists(store));
                Assert.Equal("ClickOnce", sandbox.UninstallEntry("MELTANO ONE")["installationType"]);
            }
        }

        [Fact]
        public void TheInstallWindowShowsTheProgressReportedBeforeItWasBuilt()
        {
            // Progress is reported before the control exists; the control must show it on
            // construction.
            var progress = new InstallationProgress();
            progress.UpdateOverallStatus(40, "Copy files", "Unzip packages");
            progress.UpdateCurrentStatus(7, "Unzip", "lib/core.dll");

            using (var view = new ProgressControl(progress))
            {
                string[] texts = view.Controls.OfType<Label>().Select(l => l.Text).ToArray();
                Assert.Contains("OVERALL PROGRESS  Copy files", texts);
                Assert.Contains("Unzip packages", texts);
                Assert.Contains("CURRENT PROCESS  Unzip", texts);
                // Controls order puts the current bar first, then the overall one.
                Assert.Equal(new[] { 7, 40 }, view.Controls.OfType<ProgressBar>().Select(b => b.Value));
            }
        }

        /// <summary>
        /// The manifest's root keeps its Windows separator; Mono's IOMAP resolves it.
        /// </summary>
        internal static string Normalize(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
