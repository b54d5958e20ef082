namespace Updater.Shell
{
    /// <summary>
    /// The few values read from a .lnk file when scanning a folder for shortcuts.
    /// </summary>
    public class LnkFile
    {
        public string ShortCutFile { get; set; }

        public string Target { get; set; }

        public string WorkingDirectory { get; set; }
    }
}
