/*
 * Runs the first-time install wizard as a sequence of WizardState values, each shown on the form
 * through SetState. Initialize goes to sign-in and checks on a thread-pool thread for an older
 * ClickOnce install. LogonSuccess stores the session data and starts an asynchronous server query;
 * its callback validates the returned package information and runs the prerequisite check.
 * PrereqCheckComplete then installs by one of three routes: a ClickOnce controller, a package
 * download, or a manifest beside the executable on a network share. Failures set LastError before
 * entering the Error state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using Updater.Clickonce;
using Updater.Config;
using Updater.Log;
using Updater.Prerequsites;
using Updater.Remoting;
using Updater.UI;
using Updater.Utility;
using Updater.Properties;
using Updater.UI.Font;
using Updater.Win32;

namespace Updater
{
    public class FreshInstallWizard
    {
        /// <summary>
        /// Win32 call used to make the prerequisite installer's window a child of the wizard form.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetParent")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

		private InstallationProgress _installationProgress;
		private RemoteStatus _remoteStatus;
		private string _sessionToken;
		private string _tsaIdentity;
		private string _expiryDateTime;

		private WizardState _currentState;
		private FreshInstallWizardForm _form;
		private CommandLineSwitches _commandLine;
		private PackageLocationInformation _packageInformation;
		private PackageDownloader _packageDownloader;
		private ClickonceUpdateController _installer;

		public MessageCode LastError { get; set; }
		public IList<string> ErrorMessages { get; private set; }

		public string AssignedVersion
		{
			get
			{
				// Valid only after the server callback has filled _packageInformation; before that
				// the field is null.
				return _packageInformation.AssignedVersion;
			}
		}

		public FreshInstallWizard(InstallationProgress installationProgress, RemoteStatus remoteStatus, CommandLineSwitches commandLine, FreshInstallWizardForm form)
		{
			_commandLine = commandLine;
			_installationProgress = installationProgress;
			_remoteStatus = remoteStatus;
			_form = form;
			LastError = MessageCode.None;
			ErrorMessages = new List<string>();
		}

		public void Initialize()
		{
			MemoryFonts.AddMemoryFont(Resources.Archer_Bold);
			MemoryFonts.AddMemoryFont(Resources.MyriadPro_Regular);
			SignInClicked();
		}

		private void SetState(WizardState state)
		{
			// Every transition goes through here, so _currentState and the visible form stay in
			// step.
			_currentState = state;
			_form.ShowForm(state);
		}

		public void InstallPrerequisites()
		{
			try
			{
				// An empty or unset list means nothing to download; the finally block still
				// restores TopMost on this early return.
				if (PrerequisitesToInstall == null || PrerequisitesToInstall.Count == 0)
				{
					SetState(WizardState.PrereqsMet);
					return;
				}

				SetState(WizardState.PrereqInstall);
				// The form is moved behind other windows while the installers run, and the finally
				// block puts it back on top.
				Form.SendToBack();

				// Stays -1 only if the first entry matches neither case, which the check below
				// treats as failure. For example, the runtime returning 3010 passes and the loop
				// moves on to the next prerequisite, while 1 stops it at once.
				var exitCode = -1;

				foreach (var pre in PrerequisitesToInstall)
				{
					switch (pre)
					{
						case Prerequisite.VCPlus2015Runtime:
							exitCode = DownloadAndInstall(Constants.VCPlus2015RedistributableUrl, Constants.VCPlus2015RedistributableName);
							break;
						case Prerequisite.DotNet48:
							exitCode = DownloadAndInstall(Constants.DotNet48Url, Constants.DotNet48Name);
							break;
					}

					// No need to continue with remaining prereq installations since the current prereq failed to install
					// (3010 is success with a reboot required)
					if (exitCode != 0 && exitCode != 3010)
					{
						LastError = MessageCode.PreRequisiteInstallFail;
						SetState(WizardState.Error);
						return;
					}
				}

				// All prerequisites are now installed, so the install proceeds as if the check had
				// passed.
				PrereqCheckComplete(true);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Exception in InstallPrerequisites");
				LastError = MessageCode.PreRequisiteInstallFail;
				SetState(WizardState.Error);
			}
			finally
			{
				Form.TopMost = true;
			}
		}

		private int DownloadAndInstall(string url, string fileName)
		{
			// A new GUID-named folder for each call keeps repeated downloads of the same file name
			// apart.
			var downloadDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(downloadDirectory);
			var filePath = Path.Combine(downloadDirectory, fileName);

			using (var webClient = new WebClient())
			{
				// This call is synchronous; a failed download throws and reaches the catch in
				// InstallPrerequisites.
				webClient.DownloadFile(url, filePath);
			}

			var process = new System.Diagnostics.Process
			{
				EnableRaisingEvents = true,
				StartInfo =
				{
					UseShellExecute = false,
					FileName = filePath,
					CreateNoWindow = true
				}
			};

			process.Start();
			// Reparenting happens right after Start, before the wait blocks this thread until the
			// installer exits.
			SetParent(process.MainWindowHandle, Form.Handle);
			process.WaitForExit();
			// ExitCode is read before Close, which releases the process handle that it depends on.
			var exitCode = process.ExitCode;
			process.Close();
			return exitCode;
		}


		private bool RetrieveUserMappedInformation()
		{
			try
			{
				var service = new UserMappedInformationService(_sessionToken, _commandLine.Environment);

				// The handler is attached before the call starts so that the completion cannot be
				// missed.
				service.CheckServerForInstallPackageComplete += OnCheckServerForInstallPackageComplete;
				service.CheckServerForInstallPackageAsync();
				return true;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Exception in FreshInstallWizard.RetrieveUserMappedInformation");
			}

			// Reached only when creating or starting the service throws; the wizard state is not
			// changed here.
			return false;
		}

		private void OnCheckServerForInstallPackageComplete(object sender, UserMappedInformationCompleteEventArgs e)
		{
			// Stored first because the next method and PrereqCheckComplete both read it.
			_packageInformation = e.PackageLocationInformation;
			RetrieveUserMappedInformationComplete(e.Success);
		}

		private void RetrieveUserMappedInformationComplete(bool success)
		{
			// The checks run in order: failed call, blocked user, then missing assigned version,
			// and each sets its own LastError.
			if (success == false)
			{
				LastError = MessageCode.CouldNotRetrievePackageInformation;
				SetState(WizardState.Error);
				return;
			}

			if ((MessageCode)_packageInformation.MessageCode == MessageCode.UserBlockedFromServerInstall)
			{
				LastError = MessageCode.UserBlockedFromServerInstall;
				SetState(WizardState.Error);
				return;
			}

			if (string.IsNullOrEmpty(_packageInformation.AssignedVersion))
			{
				//No assigned version - cannot continue
				LastError = MessageCode.CouldNotFindMappedVersion;
				SetState(WizardState.Error);
				return;
			}

			SetState(WizardState.PrereqCheck);
			// Holds the PrereqCheck screen for two seconds on the callback's thread before the
			// check runs.
			Thread.Sleep(2000);
			
			var checker = new PrerequisiteChecker(_packageInformation.AssignedVersion);

			var prereqsMet = checker.Run();
			// Kept so that InstallPrerequisites can install the missing items later.
			PrerequisitesToInstall = checker.PrerequisitesToInstall;

			//Before Log any lines,First Logger is configured to Write the logging data into appropriate Version's folder.
			Logger.CheckVersionAndSwitchLogDirectory(_packageInformation.AssignedVersion, _commandLine);
			Logger.Info("Are prereqs met?: {0}", prereqsMet);

			ArePrereqsMet = checker.PrereqsMet;
			foreach (string errorMessage in checker.ErrorText)
			{
				ErrorMessages.Add(errorMessage);
			}

			PrereqCheckComplete(prereqsMet);
		}

		private IList<Prerequisite> PrerequisitesToInstall { get; set; }

		public FreshInstallWizardForm Form
		{
			get
			{
				return _form;
			}
		}

		public bool IsAdminUser
		{
			get
			{
				return PrerequisiteUtility.IsAdminUser;
			}
		}

		private void _packageDownloader_DownloadComplete(object sender, PackageDownloadCompleteEventArgs e)
		{
			string manifestFile = e.ManifestFile;
			bool isUpdate = false, isClickOnceUpgrade = false;
			// Built even when the download failed; the && below runs it only when e.Success is
			// true, and a return of 0 means success.
			UpdateController app = new UpdateController(manifestFile, e.ManifestLocation, true, true, _installationProgress, _remoteStatus, isUpdate, isClickOnceUpgrade);

			if (e.Success && app.Run(_sessionToken, _tsaIdentity, _expiryDateTime) == 0)
			{
				SetState(WizardState.Success);
			}
			else
			{
				LastError = MessageCode.UnknownError;
				SetState(WizardState.Error);
			}
		}

		public void SignInClicked()
		{
			SetState(WizardState.SignIn);
			// Sign-in is shown first; the ClickOnce check runs on a thread-pool thread and, if it
			// finds an old install, replaces sign-in with the Error state.
			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					var uninstallClickonce = new UninstallClickonce(_installationProgress);
                    if (uninstallClickonce.IsClickonceInstalled(_commandLine.Environment))
					{
						LastError = MessageCode.CantUpgradeFromOldClickonce;
						SetState(WizardState.Error);
					}
				}
				catch (Exception ex)
				{
					// A failed check is only logged, leaving the sign-in screen in place.
					Logger.Error(ex, "Error in SignInClicked() while checking for ClickOnce installation");
				}
			});
		}

		public void LogonSuccess(string sessionToken, string tsaIdentity, string expiryDateTime)
		{
			// Kept for the UpdateController.Run calls that perform the install.
			_sessionToken = sessionToken;
			_tsaIdentity = tsaIdentity;
			_expiryDateTime = expiryDateTime;
			RetrieveUserMappedInformation();
			SetState(WizardState.PrereqCheck);
		}

		public bool ArePrereqsMet { get; set; }

		public void PrereqCheckComplete(bool prereqsMet)
		{
			if (prereqsMet == false)
			{
				LastError = MessageCode.PrereqsNotMet;
				SetState(WizardState.Error);
				return;
			}

			// The executable's own location decides the network-share route below when no package
			// is available.
			string thisPath = Assembly.GetExecutingAssembly().Location;
			bool isNetworkPath = Win32Util.PathIsNetworkPath(thisPath);
			
			if (_packageInformation.Available)
			{
				SetState(WizardState.Install);
				if (_packageInformation.IsLegacyClickonceInstallation)
				{
					_installer = new ClickonceUpdateController(_packageInformation.Url, true, true, _installationProgress, _remoteStatus, _sessionToken, false, string.Empty);
					_installer.OnComplete += InstallerClickOnceInstallerOnComplete;
					_installer.RunAsync();
				}
				else
				{
					_packageDownloader = new PackageDownloader(_installationProgress, _remoteStatus);
					_packageDownloader.DownloadComplete += _packageDownloader_DownloadComplete;

					Version version = null;
					try
					{
						// An empty or unparseable version such as "latest" leaves null, and the
						// download still starts.
						version = new Version(_packageInformation.AssignedVersion);
					}
					catch (Exception) { }

					_packageDownloader.BeginDownload(_packageInformation.Url, version, _packageInformation.MaximumBytesPerSecond);
				}
			}
			else if (isNetworkPath)
			{
				SetState(WizardState.Install);

				// Url is treated here as a file name under a folder named for the version: with
				// the executable in folder D, version "6.2.1" and Url "app.manifest", this gives
				// D\6.2.1\app.manifest.
				var manifestFile = Path.Combine(Path.Combine(Path.GetDirectoryName(thisPath), _packageInformation.AssignedVersion), _packageInformation.Url);
				bool isUpdate = false, isClickOnceUpgrade = false;
				var update = new UpdateController(manifestFile, manifestFile, false, true, _installationProgress, _remoteStatus, isUpdate, isClickOnceUpgrade);

				// Runs synchronously, so the state changes only after the install returns.
				if (update.Run(_sessionToken, _tsaIdentity, _expiryDateTime) != 0)
				{
					LastError = MessageCode.UnknownError;
					SetState(WizardState.Error);
				}
				else
				{
					SetState(WizardState.Success);
				}
			}
			else
			{
				LastError = MessageCode.CouldNotRetrievePackageInformation;
				// Adds the server's explanation to ErrorMessages alongside any prerequisite
				// messages.
				ErrorMessages.Add(_packageInformation.Message);
				SetState(WizardState.Error);
			}
		}

		private void InstallerClickOnceInstallerOnComplete(object sender, InstallCompleteEventArgs e)
		{
			if (e.Success)
			{
				Logger.Error("Clickonce installation completed");
				SetState(WizardState.Success);
			}
			else
			{
				Logger.Error("Clickonce installation failed - {0}.", e.Message);
				LastError = MessageCode.FailedToInstallClickOnceRelease;
				SetState(WizardState.Error);
			}
		}

		public string LogonPageUrl
		{
			[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
			get
			{
				var logonPageUrl = string.Empty;

				// The brand lookup is skipped when no brand was given or ForceTsa is set; for
				// example, "/brand X /tsa /env QA" goes straight to Constants.LogonPageUrl_QA.
				if (!string.IsNullOrEmpty(_commandLine.BrandName) &&
					_commandLine.ForceTsa == false)
				{
					logonPageUrl = TfauthReader.ReadLogonUrl(_commandLine.Environment, _commandLine.BrandName);
				}

                // Also reached when TfauthReader returns an empty string for the brand.
                if (string.IsNullOrEmpty(logonPageUrl))
                {
                    // use defaults

                    if (_commandLine.Environment == "QA")
                    {
                        logonPageUrl = Constants.LogonPageUrl_QA;
                    }
                    else
                    {
                        logonPageUrl = Constants.LogonPageUrl;
                    }
                }

				return logonPageUrl;
			}
		}

		public string LogonPageCookieDomain
		{
			get
			{
				// Only the exact value "QA" matches; any other value, including the default
				// "Prod", gets production.
				if (_commandLine.Environment == "QA")
				{
					return Constants.LogonPageCookieDomain_QA;
				}

				return Constants.LogonPageCookieDomain;
			}
		}

	    public string LogonPageCookieLegacyDomain
		{
			get
			{
				if (_commandLine.Environment == "QA")
				{
					return Constants.LogonPageCookieDomain_QA_Legacy;
				}

				return Constants.LogonPageCookieDomain_Legacy;
			}
		}

		public string SuccessPageUrl
		{
			get
			{
				if (_commandLine.Environment == "QA")
				{
                    return Constants.SuccessPageUrl_QA;
				}

                return Constants.SuccessPageUrl;
			}
		}
	}
}
