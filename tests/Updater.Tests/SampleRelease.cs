using System.IO;
using System.Text;
using Ionic.Zip;

namespace Updater.Tests
{
    /// <summary>
    /// Writes a release as the build publishes it: a manifest and its base and brand zips.
    /// </summary>
    public static class SampleRelease
    {
        public const string Manifest = "MELTANO ONE.xml";

        /// <summary>
        /// With deploy, the zips carry the ".deploy" suffix of a published release folder.
        /// Returns the manifest's path.
        /// </summary>
        public static string Create(string directory, string version, bool deploy = false)
        {
            Directory.CreateDirectory(directory);
            string name = "MELTANO ONE_" + version.Replace('.', '_');
            string suffix = deploy ? ".deploy" : string.Empty;
            using (var zip = new ZipFile())
            {
                zip.AddEntry("MELTANO ONE.exe", "entry point " + version);
                zip.AddEntry("lib/core.dll", "library");
                // Both environment configs ship in the base zip; the install keeps the one named
                // by the manifest's environment.
                zip.AddEntry("Environment/Prod/settings.config", "prod");
                zip.AddEntry("Environment/QA/settings.config", "qa");
                zip.Save(Path.Combine(directory, name + "_base.zip" + suffix));
            }
            using (var zip = new ZipFile())
            {
                zip.AddEntry("app.ico", new byte[] { 0, 0, 1, 0 });
                zip.Save(Path.Combine(directory, name + "_brand.zip" + suffix));
            }

            string manifest = Path.Combine(directory, Manifest);
            // The codebases never carry ".deploy", even when the files do; sizes 600 and 100 are
            // fixed, not the real zip sizes.
            File.WriteAllText(manifest, string.Format(@"<?xml version=""1.0"" encoding=""utf-8""?>
<installation manifestVersion=""1.0"">
  <identity name=""MELTANO ONE"" version=""{0}"" language=""en-US"" processorArchitecture=""x86"" />
  <description publisher=""MELTANO Wealth"" product=""MELTANO T1"" root=""MELTANO Wealth\Install"" hasBrandPackage=""true"" environment=""Prod"" />
  <basePackage>
    <package codebase=""{1}_base.zip"" name=""base"" size=""600"" />
    <assemblyIdentity type=""win32"" processorArchitecture=""x86"" language=""en-US"" version=""{0}"" name=""MELTANO ONE.exe"" />
  </basePackage>
  <brandPackage>
    <package codebase=""{1}_brand.zip"" name=""brand"" size=""100"" product=""MELTANO T1 Brand"" />
  </brandPackage>
</installation>
", version, name), Encoding.UTF8);
            // Callers pass this path to the reader or use its folder as the release folder.
            return manifest;
        }
    }
}
