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

        private readonly object _lock = new object();

        /// <summary>
        /// Each field as last reported (null before any report), for a window built after the
        /// reports began.
        /// </summary>
        public InstallationProgressEventArgs Last { get; private set; }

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
            lock (_lock)
            {
                InstallationProgressEventArgs last = Last ?? new InstallationProgressEventArgs();
                Last = new InstallationProgressEventArgs
                {
                    CurrentMessage = e.CurrentMessage ?? last.CurrentMessage,
                    CurrentStatusMessage = e.CurrentStatusMessage ?? last.CurrentStatusMessage,
                    CurrentPercent = e.CurrentPercent ?? last.CurrentPercent,
                    OverallMessage = e.OverallMessage ?? last.OverallMessage,
                    OverallStatusMessage = e.OverallStatusMessage ?? last.OverallStatusMessage,
                    OverallPercent = e.OverallPercent ?? last.OverallPercent
                };
            }
            EventHandler<InstallationProgressEventArgs> handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
