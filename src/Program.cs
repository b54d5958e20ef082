/*
 * Entry point of the updater: Main sets up logging, native loader extraction and TLS 1.2, then Run
 * dispatches on the parsed command to install, fresh install, uninstall, upgrade or ClickOnce
 * removal. Unless silent, ShowWindow starts a separate STA thread that shows a progress or wizard
 * form, and the main thread waits on it only for a fresh install. Upgrade turns a target version
 * into a package through PackageLocator and hands it to either the ClickOnce or the regular update
 * controller. One remote status, optionally linked to a named pipe, and one InstallationProgress
 * are shared by the window and every controller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Updater.Clickonce;
using Updater.Log;
using Updater.Manifest;
using Updater.Remoting;
using Updater.Utility;
using Updater.Win32;
using Updater.Prerequsites;
using System.Diagnostics;
using System.Net;

namespace Updater
{
    class Program
    {

        private CommandLineSwitches _commandLineSwitches;
        private InstallationProgress _progress;
        private RemoteStatus _remoteStatus;
        /// <summary>
        /// Created for a legacy ClickOnce upgrade and signalled when that installer reports
        /// completion.
        /// </summary>
        private ManualResetEvent _clickonceWait;
        /// <summary>
        /// Window thread from ShowWindow; null in silent mode.
        /// </summary>
        private Thread _windowThread;

        /// <summary>
        /// Windows Forms and the message boxes shown on the main thread need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Logs exceptions that Windows Forms reports from message loops instead of showing its
            // default error dialog.
            Application.ThreadException += Application_ThreadException;
            // Built before anything else so its assembly resolver is in place before types from
            // embedded assemblies are first needed.
            Program program = new Program();

            try
            {
                string projectDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                CommandLineSwitches commandLineSwitches = new CommandLineSwitches();
                commandLineSwitches.Parse(args);

                string logFilePath = Path.Combine(projectDataDir, Constants.InstallLogDirectory);

                Logger.Initialize(logFilePath, Constants.LogFile, commandLineSwitches);

                NativeDllExtractor.ExtractWebView2Loader();

                LogAssemblyInfo();

                //Set Default value for Security Protocol for Secure Connection to Tls 1.2
                try
                {
                    Logger.Info("Setting default TLS version to 1.2");
                    // Replaces, not adds to, the protocols used by later web requests in the
                    // process; a runtime without TLS 1.2 throws NotSupportedException, which is
                    // logged while the run goes on with the defaults.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch (NotSupportedException ex)
                {
                    Logger.Error(ex, "Failed to set default security protocol to Tls 1.2");
                }

                int result = program.Run(args, commandLineSwitches);

                Logger.Info("Complete");
                return result;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                Logger.Error(e, "Exception in Program.Main");
                // Setup failures, such as in switch parsing or logger start-up, end the process
                // with -1.
                return -1;
            }
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Logger.Error(e.Exception, "Unhandled application exception");            
        }

        /// <summary>
        /// Hooks assembly resolution so dependency DLLs stored as resources of this executable load
        /// from memory, then creates the progress object shared by the window and the controllers.
        /// </summary>
        Program()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                {
                    String resourceName = new AssemblyName(args.Name).Name + ".dll";
                    // An assembly loaded from bytes is not found by name again: hand back that
                    // copy, or its types would not match those of a second copy.
                    Assembly loaded = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), element => element.GetName().Name + ".dll" == resourceName);
                    if (loaded != null)
                    {
                        return loaded;
                    }
                    // Array.Find returns null when no resource matches: the assembly is not
                    // embedded (a satellite or serializer assembly), so the runtime goes on without it.
                    String resource = Array.Find(GetType().Assembly.GetManifestResourceNames(), element => element.EndsWith(resourceName));
                    if (resource == null)
                    {
                        return null;
                    }

                    // The whole resource is read into memory and loaded from bytes, so the
                    // resulting assembly has no file location.
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                    {
                        var bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        return Assembly.Load(bytes);
                    }
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at Program() while loading DLLs as embedded resource.");
            }
            _progress = new InstallationProgress();
        }


        /// <summary>
        /// Returns 0 after any known command and -1 for an unknown command or an exception; the
        /// pipe is closed on every path.
        /// </summary>
        int Run(string[] args, CommandLineSwitches commandLineSwitches)
        {
            try
            {
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        Logger.Info("Parameter {0} {1}", i, args[i]);
                    }
                }

                _commandLineSwitches = commandLineSwitches;

                // For a fresh install the running-process check comes before anything else and may
                // end the whole process.
                if (_commandLineSwitches.UpdateCommand == UpdateCommand.FreshInstall)
                {
                    CheckIfT1IsRunningAndNotifyUser(_commandLineSwitches);
                }

                // Returns before the remote status exists, so the finally block finds it null.
                if (_commandLineSwitches.UpdateCommand == UpdateCommand.Unknown)
                {
                    Logger.Error("No command found in the parameters");
                    _commandLineSwitches.ShowHelp();
                    return -1;
                }

                _remoteStatus = new RemoteStatus();
                // The remote status is created even without a pipe, so controllers always receive
                // an instance.
                if (_commandLineSwitches.OpenPipe)
                {
                    _remoteStatus.OpenPipe(_commandLineSwitches.Pipe);
                }

                if (!_commandLineSwitches.Silent)
                {
                    // The form appears 2000 ms later on its own thread, while the command starts
                    // at once on this one.
                    ShowWindow(2000,
                        _progress,
                        _remoteStatus,
                        _commandLineSwitches.UpdateCommand);
                }

                if (_commandLineSwitches.UpdateCommand == UpdateCommand.Install)
                {
                    Logger.Info("Running Install Command Environment={0}", _commandLineSwitches.Environment);
                    Install(_commandLineSwitches.Silent, _commandLineSwitches.Launch,
                            _commandLineSwitches.Target, _commandLineSwitches.ClickOnceUpgrade);
                }
                else if (_commandLineSwitches.UpdateCommand == UpdateCommand.FreshInstall)
                {
                    Logger.Info("Running Fresh install={0}", _commandLineSwitches.Environment);
                    FreshInstall();
                }
                else if (_commandLineSwitches.UpdateCommand == UpdateCommand.Uninstall)
                {
                    Logger.Info("Running Uninstall Command Environment={0}", _commandLineSwitches.Environment);
                    Uninstall(_commandLineSwitches.Silent, _commandLineSwitches.Target);
                }
                else if (_commandLineSwitches.UpdateCommand == UpdateCommand.Upgrade)
                {
                    Logger.Info("Running Upgrade Command Environment={0}", _commandLineSwitches.Environment);
                    Upgrade(_commandLineSwitches.Silent, _commandLineSwitches.Launch, _commandLineSwitches.Target);
                }
                else if (_commandLineSwitches.UpdateCommand == UpdateCommand.RemoveClickOnce)
                {
                    Logger.Info("Running RemoveClickOnce Command Environment={0}", _commandLineSwitches.Environment);
                    RemoveClickOnce(_commandLineSwitches.Target);
                }

                // Waits 2000 ms, then asks all message loops, the window thread's included, to
                // end.
                if (!_commandLineSwitches.Silent)
                {
                    Thread.Sleep(2000);
                    Application.Exit();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in Program.Run");
                return -1;
            }
            finally
            {
                if (_remoteStatus != null)
                {
                    _remoteStatus.ClosePipe();
                }
            }

            return 0;
        }

        /// <summary>
        /// Installs from the manifest named by Target, relative to the current directory. When that
        /// directory is a network path the package is first downloaded and installed from the local
        /// copy, with the share manifest kept as InitialManifestLocation; if the download fails the
        /// install proceeds from the share and InitialManifestLocation stays null.
        /// </summary>
        private void Install(bool silent, bool launch, string installationManifest, bool isClickOnceUpgrade)
        {
            Logger.Info("Install called with source manifest set to {0} and silent mode={1} and isClickOnceUpgrade={2} and launch={3}",
                installationManifest, silent, isClickOnceUpgrade, launch);

            bool isUpdate = false;
            string packageLocation = Environment.CurrentDirectory;

            bool isNetworkPath = Win32Util.PathIsNetworkPath(packageLocation);

            Logger.Info("Install from {0} and isNetworkPath={1}", packageLocation, isNetworkPath);

            string initialManifestLocation = null;

            if (isNetworkPath)
            {
                PackageDownloader installer = new PackageDownloader(_progress, _remoteStatus);

                string remoteManifest = Path.Combine(packageLocation, installationManifest);

                // Example: current directory \\server\share\pkg and Target setup.application give
                // \\server\share\pkg\setup.application.
                bool success = installer.Download(remoteManifest, 0);

                Logger.Info("Network Install success={0}", success);

                if (success)
                {
                    initialManifestLocation = remoteManifest;
                    packageLocation = Path.GetDirectoryName(installer.PackageManifest);
                    installationManifest = installer.PackageManifest;

                    Logger.Info("Network Install: InstallationManifest={0}", installationManifest);
                }
            }

            var controller = new UpdateController(installationManifest, packageLocation, silent,
                                  launch, _progress, _remoteStatus, isUpdate,
                                  isClickOnceUpgrade);
            controller.InitialManifestLocation = initialManifestLocation;

            Logger.Info("Network Install: initialManifestLocation={0}", initialManifestLocation);

            controller.Run(string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// The wizard runs in its window: this returns when the window is closed, or at once when
        /// there is none.
        /// </summary>
        private void FreshInstall()
        {
            if (_windowThread != null)
            {
                _windowThread.Join();
            }
        }

        /// <summary>
        /// Target is read as a version. A valid one is resolved by PackageLocator into a manifest
        /// URL or path; an invalid one skips the lookup, and the raw target goes to
        /// UpdateController as both manifest and location.
        /// </summary>
        private void Upgrade(bool silent, bool launch, string installationManifest)
        {
            Logger.Info("Upgrade called with source manifest set to {0} and silent mode={1} and launch={2}",
                installationManifest, silent, launch);

            string version = installationManifest;

            Version r = null;
            try
            {
                r = new Version(version);
            }
            catch (Exception)
            {
                // Incorrect format, continue to the world beyond
            }

            Logger.Info("Upgrade: version={0}", r);

            bool isLegacyClickOnce = false;

            PackageLocationInformation packageLocator = null;

            if (r != null)
            {
                PackageLocator locator
                    = new PackageLocator(version, _commandLineSwitches.ProductId,
                                         _commandLineSwitches.UpdateLocationSet, _commandLineSwitches.UpdateLocation,
                                         _commandLineSwitches.CheckServerForUpdate, _commandLineSwitches.Environment,
                                         _commandLineSwitches.SessionToken, _progress, _remoteStatus);

                packageLocator = locator.ResolvePackage();

                installationManifest = packageLocator.Url;
                isLegacyClickOnce = packageLocator.IsLegacyClickonceInstallation;

                Logger.Info("Upgrade: installationManifest={0} and isLegacyClickOnce={1}", installationManifest, isLegacyClickOnce);
            }

            // A legacy ClickOnce answer goes to the ClickOnce controller, whose completion signals
            // _clickonceWait.
            if (isLegacyClickOnce)
            {
                _clickonceWait = new ManualResetEvent(false);

                ClickonceUpdateController clickOnceInstaller = new ClickonceUpdateController(installationManifest, true,
                                                                  launch, _progress, _remoteStatus,
                                                                  _commandLineSwitches.SessionToken, true, _commandLineSwitches.ProductId);
                clickOnceInstaller.OnComplete += ClickonceInstaller_OnComplete;
                clickOnceInstaller.Run();
            }
            else
            {
                bool isUpdate = true;
                bool isClickOnceUpgrade = false;

                // The same value serves as manifest and package location here, unlike Install,
                // which passes the folder separately.
                UpdateController controller = new UpdateController(installationManifest, installationManifest, silent,
                                                   launch, _progress, _remoteStatus, isUpdate,
                                                   isClickOnceUpgrade);

                if (packageLocator != null)
                {
                    controller.InitialManifestLocation = packageLocator.InitialManifestLocation;
                    Logger.Info("Upgrade: initialManifestLocation={0}", packageLocator.InitialManifestLocation);
                }

                controller.Run(string.Empty, string.Empty, string.Empty); // no need of service params, as we are installing the emk
            }
        }

        /// <summary>
        /// Signals completion of the legacy ClickOnce upgrade started in Upgrade.
        /// </summary>
        void ClickonceInstaller_OnComplete(object sender, InstallCompleteEventArgs e)
        {
            _clickonceWait.Set();
        }

        private void Uninstall(bool silent, string productName)
        {
            UninstallController controller
                = new UninstallController(productName, _progress, silent, true, true);
            controller.Run();
        }

        private void RemoveClickOnce(string productName)
        {
            RemoveClickOnceController removeClickOnceController
                = new RemoveClickOnceController(_progress);
            removeClickOnceController.Run(productName);
        }

        /// <summary>
        /// Writes the executable's file and product versions to the log; any failure is swallowed
        /// so it never stops start-up.
        /// </summary>
        static void LogAssemblyInfo()
        {

            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                if (a != null)
                {
                    FileVersionInfo v = FileVersionInfo.GetVersionInfo(a.Location);
                    if (v != null)
                    {
                        Logger.Info("ExeInformation: Version {0} ({1})", v.FileVersion, v.ProductVersion);
                    }
                }
            }
            catch (Exception)
            {
                // Cannot obtain it, let us continue
            }

        }

        /// <summary>
        /// Starts a thread that waits milisecondDelay, builds the form for the command (install, a
        /// brand-specific or default uninstall form, or the fresh-install wizard; none for upgrade
        /// or ClickOnce removal), shows it topmost and runs a message loop. With no form the loop
        /// still runs until Application.Exit or process end.
        /// </summary>
        public void ShowWindow(int milisecondDelay, InstallationProgress installationProgress, RemoteStatus remoteStatus, UpdateCommand updateCommand)
        {
            // Captured by the thread's lambda and written only on that thread.
            Form form = null;
            _windowThread
                = new Thread(
                () =>
                {
                    // The form is made after the delay too: under Mono, building it while the main
                    // thread draws a message box corrupts libgdiplus' text layout.
                    try
                    {
                        Thread.Sleep(milisecondDelay);
                    }
                    catch (Exception)
                    {
                        // do not throw this exception up
                        return;
                    }
                    // Enabled on this thread so that, under Mono, the hidden parent window that
                    // receives ExitThread's quit message belongs to it.
                    Application.EnableVisualStyles();
                    if (updateCommand == UpdateCommand.Install)
                    {
                        form = new Updater.UI.InstallForm(installationProgress);
                    }
                    else if (updateCommand == UpdateCommand.Uninstall)
                    {
                        if (_commandLineSwitches.BrandName == "BRIBENO")
                        {
                            form = new Updater.UI.UninstallForm_BRIBENO(installationProgress);
                        }
                        else
                        {
                            form = new Updater.UI.UninstallForm(installationProgress);
                        }
                    }
                    else if (updateCommand == UpdateCommand.FreshInstall)
                    {
                        form = new Updater.UI.FreshInstallWizardForm(installationProgress, remoteStatus, _commandLineSwitches);
                    }
                    if (form != null)
                    {
                        form.TopMost = true;
                    }
                    if (form != null)
                    {
                        form.Show();
                    }
                    // Runs with no main form, so closing the form alone does not end the loop;
                    // Application.Exit or ExitThread does, which ends this thread and releases the
                    // Join in FreshInstall.
                    Application.Run();
                });
            // Windows Forms controls need a single-threaded apartment, and it can only be set
            // before Start.
            _windowThread.SetApartmentState(ApartmentState.STA);
            // Mono's Application.Exit does not end another thread's loop, so the window must not
            // keep the process alive once Run returns.
            _windowThread.IsBackground = true;
            // Must run before the first window in the process is created, hence here on the main
            // thread before the window thread starts.
            Application.SetCompatibleTextRenderingDefault(false);

            _windowThread.Start();
        }

        /// <summary>
        /// Before a fresh install, shows a warning box and ends the process with code 0 when a
        /// process under either product process name is running. The brand switch selects its own
        /// message whichever process runs; otherwise the message follows the first process name
        /// when that one runs, else the second. A failing process query is logged and the install
        /// goes on.
        /// </summary>
        private static void CheckIfT1IsRunningAndNotifyUser(CommandLineSwitches commandLineSwitches)
        {
            try
            {
                bool t1someVersionrunning = Process.GetProcessesByName(Constants.MinerexProcessName).Length > 0;
                bool brandNameT1SomeVersionrunning = Process.GetProcessesByName(Constants.MeltanoProcessName).Length > 0;

                if (t1someVersionrunning | brandNameT1SomeVersionrunning)
                {
                    if (commandLineSwitches.BrandName == "BRIBENO")
                    {
                        Logger.Info("Another instance of SmartStation is running");
                        MessageBox.Show(Constants.SSRunningNotificationMessage, Constants.SSRunningNotificationCaption,
                                   MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    }
                    else if (t1someVersionrunning)
                    {
                        Logger.Info("Another instance of Minerex ONE is running");
                        MessageBox.Show(Constants.T1RunningNotificationMessage, Constants.T1RunningNotificationCaption,
                                   MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        Logger.Info("Another instance of MELTANO T1 is running");
                        MessageBox.Show(Constants.MeltanoRunningNotificationMessage, Constants.MeltanoRunningNotificationCaption,
                                   MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    Application.Exit();
                    // Ends the process with code 0 right here; Run never returns and no later
                    // command step runs.
                    Environment.Exit(0);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception occured in CheckIfT1IsRunningAndNotifyUser.");
                return;
            }
        }
    }  
}
