/*
 * Finds the line whose key matches environment.brand, ignoring case and the spaces around the key,
 * and returns the trimmed text after the first '='. A missing file or no matching line gives an
 * empty string.
 */
using System;
using System.IO;
using System.Reflection;
using Updater.Log;

namespace Updater.Config
{
    /// <summary>
    /// Reads a brand's sign-in page from tfauth.config beside the exe: one "environment.brand=url"
    /// per line, e.g. "Prod.BRIBENO=https://...". Lines starting with # are comments.
    /// </summary>
    public static class TfauthReader
    {
        private const string ConfigFile = "tfauth.config";

        public static string ReadLogonUrl(string environment, string brand)
        {
            string file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ConfigFile);
            if (!File.Exists(file))
            {
                return string.Empty;
            }

            string name = environment + "." + brand;
            foreach (string line in File.ReadAllLines(file))
            {
                // Only the first '=' splits the line, so a URL containing '=' keeps it. separator
                // > 0 skips lines with no key, and the first matching line wins.
                int separator = line.IndexOf('=');
                if (!line.StartsWith("#") && separator > 0
                    && string.Equals(line.Substring(0, separator).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("TfauthReader: {0} has its own logon page", name);
                    return line.Substring(separator + 1).Trim();
                }
            }
            return string.Empty;
        }
    }
}
