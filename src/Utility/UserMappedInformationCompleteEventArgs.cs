/*
 * Event data that hands handlers a success flag and a PackageLocationInformation, both set once in
 * the constructor and read-only afterward.
 */
using System;

namespace Updater.Utility
{
    public class UserMappedInformationCompleteEventArgs : EventArgs
    {
        public UserMappedInformationCompleteEventArgs(bool success, PackageLocationInformation packageLocationInformation)
        {
            Success = success;
            PackageLocationInformation = packageLocationInformation;
        }

        public bool Success { get; private set; }
        public PackageLocationInformation PackageLocationInformation { get; private set; }
    }
}
