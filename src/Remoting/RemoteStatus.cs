/*
 * Forwards the updater's progress events over a WCF named-pipe channel to another process that
 * implements IApplicationUpdaterStatusService. OpenPipe must run first: it builds an unsecured
 * NetNamedPipeBinding proxy and sets _pipeOpen, and each event method does nothing while that flag
 * is false. Each event method logs, calls the matching service operation and then logs and
 * swallows any exception, so a missing or broken listener never interrupts the update. ClosePipe
 * closes the proxy and falls back to Abort if Close throws.
 */
using System;
using System.ServiceModel;
using Minerex.Financial.SmartOne.Shell.ApplicationUpdate;
using Updater.Log;

namespace Updater.Remoting
{
    public class RemoteStatus
    {
        /// <summary>
        /// No proxy exists yet, so every event sent before a successful OpenPipe is silently
        /// dropped.
        /// </summary>
        public RemoteStatus()
        {
            this._pipeOpen = false;
        }

        /// <summary>
        /// Returns true once the proxy object exists. CreateChannel does not connect, so success
        /// here does not prove a listener is present; a missing listener shows up later as an
        /// exception inside an event method, which that method logs.
        /// </summary>
        public bool OpenPipe(string pipeName)
        {
            try
            {
                _pipeName = pipeName;
                Logger.Info("Opening pipe {0} for remote status connection", _pipeName);
                // With security mode None no transport security is negotiated, so the listening
                // side must use a binding with the same setting.
                NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                // Set before the channel is created, which takes the binding's timeouts.
                binding.ReceiveTimeout = TimeSpan.MaxValue;
                // pipeName is used as the endpoint URI as given; a string that is not a valid URI
                // throws here, lands in the catch and makes the method return false.
                var address = new EndpointAddress(_pipeName);
                _channel = ChannelFactory<IApplicationUpdaterStatusService>.CreateChannel(binding, address);
                _pipeOpen = true;
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to open pipe {0} for remote status connection", _pipeName);
            }
            return false;
        }

        /// <summary>
        /// Returns false when no pipe was opened, otherwise true whether Close succeeded or Abort
        /// was needed. _pipeOpen stays true afterwards, so event methods called after this still
        /// attempt to send and log the resulting exception.
        /// </summary>
        public bool ClosePipe()
        {
            // The proxy returned by CreateChannel also implements ICommunicationObject, which
            // supplies Close and Abort.
            var channel = _channel as ICommunicationObject;
            try
            {
                if (!_pipeOpen)
                    return false;

                if (channel == null)
                    return false;

                channel.Close();
            }
            catch (Exception)
            {
                // Abort tears the channel down at once without the orderly shutdown that Close
                // attempts, which is why it is the fallback when Close throws, for example on a
                // faulted channel.
                channel.Abort();
            }
            return true;
        }

        /// <summary>
        /// Like every event sender below, this is a no-op until OpenPipe succeeds, and a failed
        /// send is logged and never rethrown to the updater.
        /// </summary>
        public void CheckingForUpdate()
        {
            if (_pipeOpen)
            {
                try
                {
                    Logger.Info("Sending CheckingForUpdate remote event");
                    _channel.CheckingForUpdate();
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Error sending CheckingForUpdate status");
                }
            }
        }

        public void CheckingForUpdateComplete(bool updateAvailable, Version version)
        {
            if (_pipeOpen)
            {
                try
                {
                    Logger.Info("Sending CheckingForUpdateComplete(updateAvailable={0} version={1}) remote event", updateAvailable, version);
                    _channel.CheckingForUpdateComplete(updateAvailable, version);
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Error sending CheckingForUpdateComplete status");
                }
            }
        }

        public void DownloadingPackage()
        {
            if (_pipeOpen)
            {
                try
                {
                    Logger.Info("Sending DownloadingPackage() remote event");
                    _channel.DownloadingPackage();
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Error sending DownloadingPackage status");
                }
            }
        }

        public void DownloadingPackageComplete()
        {
            if (_pipeOpen)
            {
                try
                {
                    Logger.Info("Sending DownloadingPackageComplete() remote event");
                    _channel.DownloadingPackageComplete();
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Error sending DownloadingPackageComplete status");
                }
            }
        }

        /// <summary>
        /// All five values are passed through unchanged to the service's ProgressChanged operation;
        /// the percentage is not derived here from the byte counts.
        /// </summary>
        public void UpdateProgressChanged(long bytesCompleted, long bytesTotal, string packageName, int progressPercent, Version version)
        {
            if (_pipeOpen)
            {
                try
                {
                    Logger.Info("Sending UpdateProgressChanged(bytesCompleted={0} bytesTotal={1} packageName={2} progressPercent={3} version={4}) remote event", bytesCompleted, bytesTotal, packageName, progressPercent, version);
                    _channel.ProgressChanged(bytesCompleted, bytesTotal, packageName, progressPercent, version);
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Error sending UpdateProgressChanged status");
                }
            }
        }

        /// <summary>
        /// The log line leaves out updatePath and isClickonceUpdate, but all five arguments are
        /// sent to UpdatedCompleted on the service.
        /// </summary>
        public void UpdateComplete(bool cancelled, Exception error, string logFile, string updatePath, bool isClickonceUpdate)
        {
            if (_pipeOpen)
            {
                try
                {
                    Logger.Info("Sending UpdateComplete(cancelled={0} error={1} logFile={2}) remote event", cancelled, error, logFile);
                    _channel.UpdateCompleted(cancelled, error, logFile, updatePath, isClickonceUpdate);
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Error sending UpdateComplete status");
                }
            }
        }

        /// <summary>
        /// Typed proxy created by OpenPipe; null until then.
        /// </summary>
        private IApplicationUpdaterStatusService _channel;
        private string _pipeName;
        private bool _pipeOpen; // has the pipe been opened successfully
    }
}
