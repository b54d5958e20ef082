namespace Updater.UI
{
    /// <summary>
    /// The uninstall window for the BRIBENO brand, whose product is SmartStation.
    /// </summary>
    public class UninstallForm_BRIBENO : UninstallForm
    {
        public UninstallForm_BRIBENO(InstallationProgress installationProgress)
            : base(installationProgress)
        {
            Name = "UninstallForm_BRIBENO";
            Text = "SmartStation Uninstaller";
        }
    }
}
