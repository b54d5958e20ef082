using System;

namespace Updater.Manifest
{
    public class Identity
    {
        public string Name { get; set; }
        public Version Version { get; set; }
        public string Revision { get; set; }
        public string SpecialBuild { get; set; }
        public string Language { get; set; }
        public string ProcessorArchitecture { get; set; }
    }
}
