using System;
using System.IO;
using IWshRuntimeLibrary;
using Updater.Shell;
using Xunit;

namespace Updater.Tests
{
    public class ShellLinkTests
    {
        [Fact]
        public void SavedLinkReadsBackTheSameValues()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lnk");
            try
            {
                using (var link = new ShellLink())
                {
                    link.Target = @"C:\Program Files\Zürich Café\App.exe";
                    link.Arguments = "--update \"quoted arg\"";
                    link.WorkingDirectory = "/root/.local/share/Zürich/bin";
                    link.Description = "Launches the app";
                    link.IconPath = @"C:\Program Files\Zürich Café\Branding\app.ico";
                    link.IconIndex = 2;
                    link.SetAppUserModelId("Minerex.Calleria.App");
                    link.Save(path);
                }

                using (var loaded = new ShellLink(path))
                {
                    Assert.Equal(path, loaded.ShortCutFile);
                    Assert.Equal(@"C:\Program Files\Zürich Café\App.exe", loaded.Target);
                    Assert.Equal("--update \"quoted arg\"", loaded.Arguments);
                    Assert.Equal("/root/.local/share/Zürich/bin", loaded.WorkingDirectory);
                    Assert.Equal("Launches the app", loaded.Description);
                    Assert.Equal(@"C:\Program Files\Zürich Café\Branding\app.ico", loaded.IconPath);
                    Assert.Equal(2, loaded.IconIndex);
                    Assert.Equal("Minerex.Calleria.App", loaded.GetAppUserModelId());
                }

                var shortcut = (IWshShortcut)new WshShell().CreateShortcut(path);
                Assert.Equal(@"C:\Program Files\Zürich Café\App.exe", shortcut.TargetPath);
                Assert.Equal("/root/.local/share/Zürich/bin", shortcut.WorkingDirectory);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LoadingAFileThatIsNotAShellLinkThrows()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lnk");
            try
            {
                File.WriteAllText(path, "This is a plain text file, not a shell link.");
                Assert.Throws<InvalidDataException>(() => new ShellLink(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
