using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Updater.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void QuietUninstallCommandRemovesTheInstall()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.InstallSample("6.3.0.12");
                Directory.CreateDirectory(Path.Combine(sandbox.InstallRoot, "Packages", "MELTANO ONE_6_3_0_12"));
                Directory.CreateDirectory(Path.Combine(sandbox.LocalAppData, "RDC"));
                Directory.CreateDirectory(Path.Combine(sandbox.Home, ".config", "Minerex ONE"));

                // The entry's own command: the root copy of updater.exe, which must start alone.
                string[] command = Regex.Matches(sandbox.UninstallEntry("MELTANO ONE")["QuietUninstallString"], "\"([^\"]*)\"|(\\S+)")
                    .Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                Assert.Equal(0, sandbox.RunExe(sandbox.Root, command[0], command.Skip(1).ToArray()));

                Assert.Equal(new[] { "updater.exe" }, Directory.GetFileSystemEntries(sandbox.InstallRoot).Select(Path.GetFileName));
                Assert.Empty(Directory.GetFiles(sandbox.Desktop));
                Assert.Null(sandbox.UninstallEntry("MELTANO ONE"));
                Assert.Null(sandbox.RegistryKey(@"SOFTWARE\Classes\MELTANO-ONE-launcher"));
                Assert.False(Directory.Exists(Path.Combine(sandbox.LocalAppData, "RDC")));
                Assert.False(Directory.Exists(Path.Combine(sandbox.Home, ".config", "Minerex ONE")));
            }
        }

        [Fact]
        public void AProductThatIsNotInstalledIsLeftAlone()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.InstallSample("6.3.0.12");

                Assert.Equal(0, sandbox.Run(sandbox.Root, "/uninstall", "Nothing", "/silent"));

                Assert.True(File.Exists(Path.Combine(sandbox.VersionFolder("6.3.0.12"), "MELTANO ONE.exe")));
                Assert.NotNull(sandbox.UninstallEntry("MELTANO ONE"));
                Assert.Single(Directory.GetFiles(sandbox.Desktop));
                Assert.Contains("ERROR [1] UninstallController", sandbox.Log);
            }
        }
    }
}
