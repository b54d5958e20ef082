// Stand-in for Windows Script Host's IWshRuntimeLibrary COM interop, which is absent under Mono.
// It offers only the members the updater uses and reads the .lnk file through
// Updater.Shell.ShellLink.
using System.IO;
using Updater.Shell;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string FullName { get; }

        string TargetPath { get; set; }

        string WorkingDirectory { get; set; }
    }

    public class WshShell
    {
        /// <summary>
        /// Returns an IWshShortcut for the given path, loaded from the file when it exists.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    /// <summary>
    /// A shortcut read through ShellLink. Like the COM object, it starts empty when the file
    /// doesn't exist yet.
    /// </summary>
    public class WshShortcut : IWshShortcut
    {
        private readonly ShellLink _link;

        public WshShortcut(string pathLink)
        {
            FullName = Path.GetFullPath(pathLink);
            _link = File.Exists(FullName) ? new ShellLink(FullName) : new ShellLink();
        }

        public string FullName { get; }

        public string TargetPath { get => _link.Target; set => _link.Target = value; }

        public string WorkingDirectory { get => _link.WorkingDirectory; set => _link.WorkingDirectory = value; }
    }
}
