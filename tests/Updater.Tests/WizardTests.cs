/*
 * These tests drive the updater wizard end to end. Each one writes the vendor server's users file,
 * and where needed the prerequisite registry values and a published release, before a fresh
 * Sandbox starts the wizard. RunUntil then polls the wizard's log until a given view appears, and
 * the test asserts on log lines and on what exists under the sandbox's install root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// The wizard against the stand-ins: WebView2 signs in at the vendor-server stand-in, which
    /// also assigns and serves the release. It needs a display (the test command runs under Xvfb).
    /// </summary>
    [Collection(VendorServer.Collection)]
    public class WizardTests
    {
        [Fact]
        public void WizardSignsInAndInstallsTheAssignedRelease()
        {
            SetPrerequisites();
            VendorServer.SetUsers("alice", "6.3.0.30", false);
            VendorServer.Publish("6.3.0.30");
            using (var sandbox = new Sandbox())
            {
                // The wizard is handed out as one file: a lone copy runs it.
                string lone = Path.Combine(sandbox.Root, "Updater.exe");
                // The wizard runs from a copy that sits alone in the sandbox root, with no other
                // files beside it.
                File.Copy(Sandbox.UpdaterExe, lone);
                string log = RunUntil(sandbox, lone, "showing Success");

                Assert.Contains("SignInControl: Signed in", log);
                Assert.Equal("entry point 6.3.0.30", File.ReadAllText(Path.Combine(sandbox.VersionFolder("6.3.0.30"), "MELTANO ONE.exe")));
            }
        }

        [Fact]
        public void ABlockedUserGetsTheErrorView()
        {
            // Neither prerequisites nor a release are set up here, so the error the test expects
            // is the one for the blocked flag.
            VendorServer.SetUsers("bob", "6.3.0.30", true);
            using (var sandbox = new Sandbox())
            {
                string log = RunUntil(sandbox, Sandbox.UpdaterExe, "showing Error");

                Assert.Contains("showing Error UserBlockedFromServerInstall", log);
                // The install root is absent, so nothing was installed.
                Assert.False(Directory.Exists(sandbox.InstallRoot));
            }
        }

        [Fact]
        public void ALocatorPageThatIsNotAnAnswerGetsTheErrorView()
        {
            // The page text replaces the package locator's answer, so the wizard gets a reply it
            // cannot read as package information.
            VendorServer.SetUsers("alice", "6.3.0.30", false, page: "Down for maintenance");
            using (var sandbox = new Sandbox())
            {
                string log = RunUntil(sandbox, Sandbox.UpdaterExe, "showing Error");

                Assert.Contains("showing Error CouldNotRetrievePackageInformation", log);
                Assert.False(Directory.Exists(sandbox.InstallRoot));
            }
        }

        [Fact]
        public void MissingPrerequisitesStopTheInstall()
        {
            SetPrerequisites();
            // Both values are written first, and then only the .NET key is removed, so the .NET
            // value alone makes the prerequisites fail.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
            VendorServer.SetUsers("alice", "6.3.0.30", false);
            VendorServer.Publish("6.3.0.30");
            using (var sandbox = new Sandbox())
            {
                string log = RunUntil(sandbox, Sandbox.UpdaterExe, "showing Error");

                Assert.Contains("showing Error PrereqsNotMet", log);
                Assert.False(Directory.Exists(sandbox.InstallRoot));
            }
        }

        [Fact]
        public void AClickOnceReleaseGoesToTheClickOnceHost()
        {
            SetPrerequisites();
            // With a URL, the server assigns that release rather than one from the packages
            // folder, so no Publish call is needed.
            VendorServer.SetUsers("carol", "6.3.0.5", false, "https://install.product.example/legacy/Minerex ONE.application");
            using (var sandbox = new Sandbox())
            {
                string log = RunUntil(sandbox, Sandbox.UpdaterExe, "showing Error");

                // This log line shows the URL was handed to the ClickOnce controller before the
                // install failed.
                Assert.Contains("ClickonceUpdateController: installing https://install.product.example/legacy/Minerex ONE.application", log);
                Assert.Contains("showing Error FailedToInstallClickOnceRelease", log);
            }
        }

        /// <summary>
        /// Starts the wizard and waits for its log to show the text; the window stays open until
        /// closed, so the process is ended then.
        /// </summary>
        private static string RunUntil(Sandbox sandbox, string exe, string text)
        {
            using (Process process = sandbox.Start(sandbox.Root, exe))
            {
                try
                {
                    var watch = Stopwatch.StartNew();
                    // The loop polls every 500 ms for up to 90 s, which gives about 180 reads of
                    // the log.
                    while (watch.Elapsed < TimeSpan.FromSeconds(90))
                    {
                        Thread.Sleep(500);
                        // The log file may not exist yet, so an empty string is used until it
                        // does.
                        string log = File.Exists(sandbox.LogFile) ? sandbox.Log : string.Empty;
                        if (log.Contains(text))
                        {
                            return log;
                        }
                        // The exit check comes after the text check, so text written just before
                        // the process exits still counts.
                        Assert.False(process.HasExited, "The wizard ended early:\n" + log);
                    }
                    throw new TimeoutException("The wizard did not reach '" + text + "':\n" + sandbox.Log);
                }
                finally
                {
                    // This runs after a return, a failed assertion or a timeout alike, so no
                    // wizard window is left running.
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// The registry values that say .NET 4.8 and the VC++ 2015 x86 runtime are installed.
        /// </summary>
        private static void SetPrerequisites()
        {
            // CreateSubKey opens the key or creates it, and SetValue overwrites any earlier value.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                key.SetValue("Release", 528040, RegistryValueKind.DWord);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"))
            {
                key.SetValue("Installed", 1, RegistryValueKind.DWord);
            }
        }
    }
}
