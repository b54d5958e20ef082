/*
 * The message puts the reason first and the manifest file last, e.g. ("a.manifest", "Missing
 * identity") gives "Missing identity: a.manifest".
 */
using System;

namespace Updater.Exceptions
{
    public class InvalidInstallManifestException : Exception
    {
        public InvalidInstallManifestException(string file, string message)
            : base(string.Format("{0}: {1}", message, file))
        {
        }

        public InvalidInstallManifestException(string file, string message, Exception inner)
            : base(string.Format("{0}: {1}", message, file), inner)
        {
        }
    }
}
