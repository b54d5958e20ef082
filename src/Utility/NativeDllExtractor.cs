using System;
using System.IO;
using System.Reflection;
using Updater.Log;

namespace Updater.Utility
{
    public static class NativeDllExtractor
    {
        private const string WebView2Loader = "WebView2Loader.dll";

        /// <summary>
        /// Writes the embedded WebView2 native loader beside the exe, where WebView2 looks for it.
        /// Does nothing when it is already there or when the build embeds none.
        /// </summary>
        public static void ExtractWebView2Loader()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resource = Array.Find(assembly.GetManifestResourceNames(), name => name.EndsWith(WebView2Loader));
                string target = Path.Combine(Path.GetDirectoryName(assembly.Location), WebView2Loader);
                if (resource == null || File.Exists(target))
                {
                    return;
                }

                using (Stream stream = assembly.GetManifestResourceStream(resource))
                using (FileStream file = File.Create(target))
                {
                    stream.CopyTo(file);
                }
                Logger.Info("Extracted {0} to {1}", resource, target);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to extract {0}", WebView2Loader);
            }
        }
    }
}
