namespace Updater
{
    /// <summary>
    /// The views of the fresh install wizard, in the order they normally appear.
    /// </summary>
    public enum WizardState
    {
        SignIn,
        PrereqCheck,
        PrereqInstall,
        PrereqsMet,
        Install,
        Success,
        Error
    }
}
