using System;

namespace Updater
{
    /// <summary>
    /// Carries progress from the controllers to the windows. Each call raises ProgressChanged on
    /// the calling thread with only the fields it sets; the others are null.
    /// </summary>
    public class InstallationProgress
    {
        public event EventHandler<InstallationProgressEventArgs> ProgressChanged;

        public void UpdateOverallStatus(int percent, string message, string statusMessage)
        {
            Raise(new InstallationProgressEventArgs { OverallPercent = percent, OverallMessage = message, OverallStatusMessage = statusMessage });
        }

        public void UpdateCurrentStatus(int percent, string message)
        {
            Raise(new InstallationProgressEventArgs { CurrentPercent = percent, CurrentMessage = message });
        }

        public void UpdateCurrentStatus(int percent, string message, string statusMessage)
        {
            Raise(new InstallationProgressEventArgs { CurrentPercent = percent, CurrentMessage = message, CurrentStatusMessage = statusMessage });
        }

        public void PercentCompleteChanged(int percent)
        {
            Raise(new InstallationProgressEventArgs { OverallPercent = percent });
        }

        private void Raise(InstallationProgressEventArgs e)
        {
            EventHandler<InstallationProgressEventArgs> handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
