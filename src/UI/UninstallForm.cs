namespace Updater.UI
{
    /// <summary>
    /// The install window, titled for uninstall.
    /// </summary>
    public class UninstallForm : InstallForm
    {
        public UninstallForm(InstallationProgress installationProgress)
            : base(installationProgress)
        {
            Name = "UninstallForm";
            Text = "MELTANO T1 Uninstaller";
        }
    }
}
