using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Updater.Tests
{
    public class CleanupClickOnceTests
    {
        /// <summary>
        /// These PublicKeyToken values are what UninstallString carries to tell the production and
        /// QA ClickOnce releases apart.
        /// </summary>
        public const string ProductionKey = "4fd82a5c775f07da";
        public const string QAKey = "9b1e37c5a2d04f68";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        [Fact]
        public void RecordedInstallsOfTheProductionClusterAreRemoved()
        {
            using (var sandbox = new Sandbox())
            {
                // Recorded uninstall files sit under InstallRoot/UninstallClickOnce/<name>; the
                // cleanup acts on what they record.
                string folder = Path.Combine(sandbox.InstallRoot, "UninstallClickOnce", "MELTANO ONE");
                Directory.CreateDirectory(folder);
                UninstallFile("qa-entry", QAKey).Save(Path.Combine(folder, "uninstallQa.xml"));
                UninstallFile("prod-entry", ProductionKey).Save(Path.Combine(folder, "uninstallProd.xml"));

                // Zero is the process exit code.
                Assert.Equal(0, sandbox.Run(sandbox.Root, "/cleanupclickonce", "MELTANO ONE"));

                Assert.Null(sandbox.UninstallEntry("prod-entry"));
                // The QA entry has the same DisplayName, so removal must go by the key and not by
                // name.
                Assert.Equal("Minerex ONE 5.0", sandbox.UninstallEntry("qa-entry")["DisplayName"]);
                Assert.False(Directory.Exists(folder));
            }
        }

        [Fact]
        public void WithoutRecordsNothingIsRemoved()
        {
            using (var sandbox = new Sandbox())
            {
                // The entry exists only in the registry, with no record file, so the cleanup has
                // nothing to act on and must leave it.
                sandbox.WriteRegistryKey(UninstallKey + "prod-entry", Entry(ProductionKey));

                Assert.Equal(0, sandbox.Run(sandbox.Root, "/cleanupclickonce", "MELTANO ONE"));

                Assert.NotNull(sandbox.UninstallEntry("prod-entry"));
                Assert.Contains("DeleteDirectory: does not exist", sandbox.Log);
            }
        }

        /// <summary>
        /// The uninstall entry ClickOnce makes for a legacy release signed with that key.
        /// </summary>
        public static IDictionary<string, string> Entry(string key)
        {
            return new Dictionary<string, string>
            {
                { "DisplayName", "Minerex ONE 5.0" },
                { "Publisher", "Minerex Calleria" },
                { "ShortcutFolderName", "Minerex Calleria" },
                { "ShortcutFileName", "Minerex ONE 5.0" },
                { "UninstallString", "rundll32.exe dfshim.dll,ShArpMaintain Minerex ONE.application, Culture=neutral, PublicKeyToken=" + key + ", processorArchitecture=msil" }
            };
        }

        private static XDocument UninstallFile(string name, string key)
        {
            return new XDocument(new XElement("uninstall", new XElement("key", new XAttribute("name", name),
                Entry(key).Select(v => new XElement("value", new XAttribute("name", v.Key), v.Value)))));
        }
    }
}
