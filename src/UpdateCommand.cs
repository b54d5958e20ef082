/*
 * Actions the updater can be asked to run; Unknown is the zero default.
 */
namespace Updater
{
    public enum UpdateCommand
    {
        Unknown,
        Install,
        FreshInstall,
        Uninstall,
        Upgrade,
        RemoveClickOnce
    }
}
