namespace Updater
{
    /// <summary>
    /// The numbers are fixed: the package server sends them in its messagecode element.
    /// </summary>
    public enum MessageCode
    {
        None = 0,
        UnknownError = 1,
        PrereqsNotMet = 2,
        PreRequisiteInstallFail = 3,
        CouldNotRetrievePackageInformation = 4,
        UserBlockedFromServerInstall = 5,
        CouldNotFindMappedVersion = 6,
        CantUpgradeFromOldClickonce = 7,
        FailedToInstallClickOnceRelease = 8
    }
}
