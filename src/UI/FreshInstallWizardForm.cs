using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Updater.Log;
using Updater.Remoting;

namespace Updater.UI
{
    /// <summary>
    /// The window of the fresh install. It owns the wizard, starts it when first shown and shows
    /// one view per wizard state. Closing it ends the window thread, and with it the wizard.
    /// </summary>
    public class FreshInstallWizardForm : Form
    {
        private readonly FreshInstallWizard _wizard;
        private readonly InstallationProgress _installationProgress;
        private InProgressControl _progressView;

        public FreshInstallWizardForm(InstallationProgress installationProgress, RemoteStatus remoteStatus, CommandLineSwitches commandLineSwitches)
        {
            _installationProgress = installationProgress;
            _wizard = new FreshInstallWizard(installationProgress, remoteStatus, commandLineSwitches, this);
            ClientSize = new Size(1045, 788);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Name = "FreshInstallWizardForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "MELTANO T1 Installer";
            Shown += (sender, e) => _wizard.Initialize();
            FormClosed += (sender, e) => Application.ExitThread();
        }

        /// <summary>
        /// Called from worker threads too; the view changes on the UI thread, in call order.
        /// </summary>
        public void ShowForm(WizardState state)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => ShowForm(state)));
                return;
            }

            Logger.Info("FreshInstallWizardForm: showing {0} {1}", state, state == WizardState.Error ? _wizard.LastError.ToString() : string.Empty);
            switch (state)
            {
                case WizardState.SignIn:
                    ShowView(new SignInControl(_wizard));
                    break;
                case WizardState.Success:
                    ShowView(new InstallSuccessControl(_wizard));
                    break;
                case WizardState.Error:
                    ShowView(ErrorView());
                    break;
                default:
                    _progressView = _progressView ?? new InProgressControl(_installationProgress, _wizard);
                    ShowView(_progressView);
                    break;
            }
        }

        private void ShowView(Control view)
        {
            if (Controls.Contains(view))
            {
                return;
            }
            foreach (Control old in Controls.Cast<Control>().Where(c => c != _progressView).ToList())
            {
                old.Dispose();
            }
            Controls.Clear();
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
        }

        private Control ErrorView()
        {
            var view = new Panel { BackColor = Color.White };
            var text = new Label
            {
                Font = new System.Drawing.Font("Arial", 14F),
                Location = new Point(100, 150),
                Name = "errorLabel",
                Size = new Size(845, 400),
                Text = ErrorText(_wizard.LastError) + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, _wizard.ErrorMessages)
            };
            var close = new Button { Location = new Point(845, 700), Name = "closeButton", Size = new Size(100, 32), Text = "Close" };
            close.Click += (sender, e) => Close();
            view.Controls.AddRange(new Control[] { text, close });

            if (_wizard.LastError == MessageCode.PrereqsNotMet && _wizard.IsAdminUser)
            {
                var install = new Button { Location = new Point(625, 700), Name = "installPrerequisitesButton", Size = new Size(200, 32), Text = "Install prerequisites" };
                install.Click += (sender, e) => _wizard.InstallPrerequisites();
                view.Controls.Add(install);
            }
            return view;
        }

        private static string ErrorText(MessageCode code)
        {
            switch (code)
            {
                case MessageCode.PrereqsNotMet:
                    return "The prerequisites for this release are not installed.";
                case MessageCode.PreRequisiteInstallFail:
                    return "A prerequisite could not be installed.";
                case MessageCode.CouldNotRetrievePackageInformation:
                    return "The installation package could not be found.";
                case MessageCode.UserBlockedFromServerInstall:
                    return "Your account is not allowed to install from the server. Please contact your administrator.";
                case MessageCode.CouldNotFindMappedVersion:
                    return "No version is assigned to your account.";
                case MessageCode.CantUpgradeFromOldClickonce:
                    return "An older ClickOnce installation was found. Please remove it before installing.";
                case MessageCode.FailedToInstallClickOnceRelease:
                    return "The ClickOnce release could not be installed.";
                default:
                    return "The installation failed. The installation log has the details.";
            }
        }
    }
}
