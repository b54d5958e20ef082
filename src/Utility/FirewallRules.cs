/*
 * Adds and removes outbound Windows firewall rules by launching netsh, one process per entry in a
 * fixed table that maps rule names to executable file names. The static constructor fills that
 * table once, before any method runs. RegisterFirewallRules joins each file name to the install
 * directory to form the rule's program path. UnregisterFirewallRules deletes rules by the same
 * names, so the table keeps the two operations paired.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Updater.Log;

namespace Updater.Utility
{
    static class FirewallRules
    {
        private const string _processName = "netsh";
        /// <summary>
        /// The key is the firewall rule name and the value is the executable's name relative to the
        /// install directory. Add throws on a duplicate key, which would make the type's
        /// initialization fail.
        /// </summary>
        private static Dictionary<string, string> _ruleNameFileName;

        static FirewallRules()
        {
            _ruleNameFileName = new Dictionary<string, string>();
            AddRuleNameFileName();
        }

        private static void AddRuleNameFileName()
        {
            _ruleNameFileName.Add("AllowSharedRdc", "sharedrdc.exe");
            _ruleNameFileName.Add("AllowThomsonOne", "Thomson One 5.0.exe");
        }

        public static void UnregisterFirewallRules()
        {
            try
            {
                // A single try wraps the whole loop, so an exception on one rule skips all the
                // remaining ones.
                foreach (string ruleName in _ruleNameFileName.Keys)
                {
                    var procStartInfo = new ProcessStartInfo(_processName)
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = true
                    };

                    string args = $"advfirewall firewall delete rule name = \"{ruleName}\"";

                    if (!string.IsNullOrEmpty(args))
                    {
                        procStartInfo.Arguments = args;
                    }
                    Logger.Info("UnregisterFirewallRules starting process: netsh arguments " + args);
                    using (var process = new Process { StartInfo = procStartInfo })
                    {
                        // netsh is started hidden and its handle is disposed without waiting for
                        // it to exit or reading its result, so whether the rule change succeeded
                        // is never checked.
                        process.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "UnregisterFirewallRules");
            }
        }

        public static void RegisterFirewallRules(string installDirectory)
        {
            try
            {
                // As in UnregisterFirewallRules, one exception, such as Path.Combine rejecting a
                // null installDirectory, ends the loop for every remaining rule.
                foreach (KeyValuePair<string, string> kv in _ruleNameFileName)
                {
                    string fileName = kv.Value;
                    string fullPath = Path.Combine(installDirectory, fileName);
                    // Whether the file exists is only logged; the rule is added with this path
                    // either way.
                    if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
                    {
                        Logger.Warn("RegisterFirewallRules " + fullPath + " doesn't exist.");
                    }
                    else
                    {
                        Logger.Info("RegisterFirewallRules " + fullPath + " exists.");
                    }

                    string ruleName = kv.Key;

                    string args = $"advfirewall firewall add rule name=\"{ruleName}\" ";
                    // The rule allows outbound traffic of any protocol for that program; with
                    // installDirectory C:\App the argument becomes program="C:\App\" followed by
                    // the file name.
                    args += $"protocol=any dir=out program=\"{fullPath}\" action=allow";

                    var procStartInfo = new ProcessStartInfo(_processName)
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = true
                    };

                    if (!string.IsNullOrEmpty(args))
                    {
                        procStartInfo.Arguments = args;
                    }

                    Logger.Info("RegisterFirewallRules starting process: netsh arguments " + args );
                    using (var process = new Process { StartInfo = procStartInfo })
                    {
                        process.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RegisterFirewallRules");
            }
        }
    }

}
