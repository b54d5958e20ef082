using System;

namespace Updater.Clickonce
{
    public class InstallCopmleteEventArgs : EventArgs
    {
        public InstallCopmleteEventArgs(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; private set; }
        public string Message { get; private set; }
    }
}
