using System;
using System.IO;
using System.Net;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// The data of the vendor-server stand-in that stubs/server/start.sh runs: who signs in, each
    /// user's assigned version, and the published releases. Tests that use it share one
    /// collection, so they do not change it under each other.
    /// </summary>
    public static class VendorServer
    {
        public const string Collection = "Vendor server stand-in";

        public static readonly string Root = Environment.GetEnvironmentVariable("VENDOR_STANDIN_ROOT") ?? "/tmp/vendor-standin";

        /// <summary>
        /// With url, the server assigns that release instead of one from its packages folder;
        /// with page, the package locator answers that text instead.
        /// </summary>
        public static void SetUsers(string signIn, string version, bool blocked, string url = "", string page = "")
        {
            File.WriteAllText(Path.Combine(Root, "users.json"), string.Format(
                "{{\"signin\": \"{0}\", \"users\": {{\"{0}\": {{\"version\": \"{1}\", \"blocked\": {2}, \"url\": \"{3}\", \"page\": \"{4}\"}}}}}}",
                signIn, version, blocked ? "true" : "false", url, page));
        }

        public static void Publish(string version)
        {
            SampleRelease.Create(Path.Combine(Root, "packages", "MELTANO ONE_" + version.Replace('.', '_')), version, deploy: true);
        }

        /// <summary>
        /// Signs in as the users file's sign-in user and returns the session token.
        /// </summary>
        public static string SignIn()
        {
            var request = (HttpWebRequest)WebRequest.Create("https://login.product.example/Security.DirectoryServices/2006-10-13/Web.StandAlone/Login.aspx?target=https://login.product.example/");
            request.AllowAutoRedirect = false;
            request.CookieContainer = new CookieContainer();
            using (request.GetResponse())
            {
                return request.CookieContainer.GetCookies(new Uri("https://login.product.example/"))["TFSessionId"].Value;
            }
        }
    }

    [CollectionDefinition(VendorServer.Collection, DisableParallelization = true)]
    public class VendorServerCollection
    {
    }
}
