/*
 * Holds an assembly identity's attributes; Version is typed as System.Version, so versions compare
 * numerically.
 */
using System;

namespace Updater.Manifest
{
    public class AssemblyIdentity
    {
        public string Type { get; set; }
        public string ProcessorArchitecture { get; set; }
        public string Language { get; set; }
        public Version Version { get; set; }
        public string Name { get; set; }
    }
}
