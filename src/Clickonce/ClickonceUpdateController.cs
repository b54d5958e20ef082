/*
 * Installs one ClickOnce release, on the calling thread or a thread-pool thread. It can first
 * trust the signing certificates, then adds the session token to the deployment URL, starts
 * rundll32 with dfshim.dll's ShOpenVerbApplication and waits for it to exit. Progress goes to
 * InstallationProgress at 10, 30 and 100 percent, and to RemoteStatus around the download. After
 * the try block, Run reports the result to RemoteStatus and then raises OnComplete with the same
 * success flag and message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Updater.Log;
using Updater.PublicKeys;
using Updater.Remoting;
using Updater.Utility;

namespace Updater.Clickonce
{
    /// <summary>
    /// Installs a legacy ClickOnce release: trusts the signing certificates, then hands the
    /// deployment URL to Windows' ClickOnce host, which downloads, installs and starts it.
    /// OnComplete reports the outcome, failures included.
    /// </summary>
    public class ClickonceUpdateController
    {
        private string _deploymentUrl;
        private bool _installCertificates;
        private bool _launch;
        private InstallationProgress _installationProgress;
        private RemoteStatus _remoteStatus;
        private string _sessionToken;
        private bool _isUpdate;
        private string _productId;

        public ClickonceUpdateController(string deploymentUrl, bool installCertificates, bool launch, InstallationProgress installationProgress,
            RemoteStatus remoteStatus, string sessionToken, bool isUpdate, string productId)
        {
            _deploymentUrl = deploymentUrl;
            _installCertificates = installCertificates;
            _launch = launch;
            _installationProgress = installationProgress;
            _remoteStatus = remoteStatus;
            _sessionToken = sessionToken;
            _isUpdate = isUpdate;
            _productId = productId;
        }

        public event EventHandler<InstallCompleteEventArgs> OnComplete;

        public void RunAsync()
        {
            // Run executes on a pool thread, so OnComplete and the progress events are raised on
            // that thread, and RunAsync returns at once.
            ThreadPool.QueueUserWorkItem(state => Run());
        }

        public void Run()
        {
            // Stays false unless the host process exits with code 0, so any exception reports the
            // install as failed.
            bool success = false;
            string message = null;
            try
            {
                Logger.Info("ClickonceUpdateController: installing {0} for product {1} (update={2}, launch={3})",
                    _deploymentUrl, _productId, _isUpdate, _launch);
                if (_installCertificates)
                {
                    _installationProgress.UpdateOverallStatus(10, "Installation", "Installing certificates");
                    new KeyInstaller().InstallCertificates();
                }

                _installationProgress.UpdateOverallStatus(30, "Installation", "Starting ClickOnce installation");
                _remoteStatus.DownloadingPackage();
                string url = _deploymentUrl;
                if (!string.IsNullOrEmpty(_sessionToken))
                {
                    // The token goes through HttpUtility.UrlEncode and is joined with & when the
                    // URL already has a query, e.g. app.application?x=1 becomes
                    // app.application?x=1&TFSessionId=abc.
                    url += (url.Contains("?") ? "&" : "?") + "TFSessionId=" + HttpUtility.UrlEncode(_sessionToken);
                }

                // dfshim.dll is Windows' ClickOnce host: it installs the application and starts it.
                var startInfo = new ProcessStartInfo("rundll32.exe", "dfshim.dll,ShOpenVerbApplication " + url) { UseShellExecute = false };
                using (Process process = Process.Start(startInfo))
                {
                    // Blocks until the ClickOnce host exits; any exit code other than 0 becomes
                    // the failure message.
                    process.WaitForExit();
                    success = process.ExitCode == 0;
                    message = success ? null : "The ClickOnce host exited with code " + process.ExitCode;
                }
                _remoteStatus.DownloadingPackageComplete();
                _installationProgress.UpdateOverallStatus(100, "Installation", success ? "Complete" : "Failed");
            }
            catch (Win32Exception ex)
            {
                // Its message holds the command line, and with it the session token.
                message = "Windows' ClickOnce host could not be started (error " + ex.NativeErrorCode + ")";
                Logger.Error("ClickonceUpdateController: {0}", message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in ClickonceUpdateController.Run");
                message = ex.Message;
            }

            // On failure RemoteStatus gets a new Exception built from message alone, not the
            // caught exception, so a Win32Exception's command line and session token are not
            // passed on.
            _remoteStatus.UpdateComplete(false, success ? null : new Exception(message), Logger.LogFile, _deploymentUrl, true);
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot cause a null call.
            EventHandler<InstallCompleteEventArgs> handler = OnComplete;
            if (handler != null)
            {
                handler(this, new InstallCompleteEventArgs(success, message));
            }
        }
    }
}
