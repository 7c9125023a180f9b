using System;
using System.IO;
using System.ComponentModel;
using System.Configuration.Install;

namespace removeTargetDir
{
    /// <summary>
    /// RunInstaller(true) is what lets installer tooling find and run this class during setup;
    /// without it the cleanup never executes.
    /// </summary>
    [RunInstaller(true)]
    public class removeTargetDir : Installer
    {
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // Runs the base install first, so cleanup only follows a completed base step.
            base.Install(stateSaver);

            try
            {
                // The target directory, relative to the local appdata folder, where the puppeteer root directory is located via Chromium
                string targetChromiumRootDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavoNix", "wsPPTR");

                // Delete the Chromium root directory, if it exists.
                if (Directory.Exists(targetChromiumRootDirectory))
                {
                    // Recursive delete removes the folder with all its contents; a locked or
                    // read-only file throws, which the catch below swallows, possibly leaving a
                    // partial tree.
                    Directory.Delete(targetChromiumRootDirectory, true);
                }
            }
            catch (Exception)
            {
                // We don't care if whatever we try to delete above doesn't exist, or can't get deleted.
            }
        }
    }
}
