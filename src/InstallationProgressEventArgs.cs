/*
 * A field is null when a report leaves it unchanged. The percents are nullable so that zero stays
 * distinct from not reported.
 */
using System;

namespace Updater
{
    public class InstallationProgressEventArgs : EventArgs
    {
        public string CurrentMessage { get; set; }
        public string CurrentStatusMessage { get; set; }
        public int? CurrentPercent { get; set; }
        public string OverallMessage { get; set; }
        public string OverallStatusMessage { get; set; }
        public int? OverallPercent { get; set; }
    }
}
