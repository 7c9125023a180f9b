/*
 * Tests that the removeTargetDir installer's Install deletes a per-user data folder with its
 * contents and also completes when the folder is missing; each test first points XDG_DATA_HOME at
 * a fresh temp path.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Xunit;

namespace Tests
{
    public class RemoveTargetDirTests
    {
        static string TargetDir()
        {
            // The GUID gives every test its own home, so parallel tests never share or clean up
            // each other's folders.
            string home = Path.Combine(Path.GetTempPath(), "rtd-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavoNix", "wsPPTR");
        }

        static void Install()
        {
            // Context is set before Install, with an empty Hashtable as saved state.
            var installer = new removeTargetDir.removeTargetDir { Context = new InstallContext() };
            installer.Install(new Hashtable());
        }

        [Fact]
        public void InstallDeletesTheFolderWithItsContent()
        {
            string dir = TargetDir();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "file.txt"), "x");

            Install();

            Assert.False(Directory.Exists(dir));
            // Only the target folder goes; its parent must survive.
            Assert.True(Directory.Exists(Path.GetDirectoryName(dir)));
        }

        [Fact]
        public void InstallWithoutTheFolderGoesOn()
        {
            string dir = TargetDir();

            Install();

            // Reaching this line proves Install did not throw on a missing folder.
            Assert.False(Directory.Exists(dir));
        }
    }
}
