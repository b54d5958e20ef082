using System;

namespace Updater.Shell
{
    [Flags]
    public enum ShortcutLocation
    {
        StartMenu = 1,
        Desktop = 2,
        Startup = 4
    }
}
