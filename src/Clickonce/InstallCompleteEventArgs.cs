/*
 * Carries an install's outcome to OnComplete handlers; ClickonceUpdateController passes a null
 * Message on success and the failure text otherwise.
 */
using System;

namespace Updater.Clickonce
{
    public class InstallCompleteEventArgs : EventArgs
    {
        public InstallCompleteEventArgs(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; private set; }
        public string Message { get; private set; }
    }
}
