/*
 * Checks that DormeRioLaunchHelper.Launch does nothing for a missing folder or a blank path. In a
 * real folder it starts the numbered program found under bin, and not the setup executable beside
 * it. Both executables are shell scripts that append their name to a marker file.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dormerio.Helper;
using Xunit;

namespace Dormerio.Tests
{
    public class LaunchHelperTests
    {
        [Fact]
        public void LaunchStartsOnlyTheNumberedProgramInTheFolderTree()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var bin = Directory.CreateDirectory(Path.Combine(folder, "bin")).FullName;
            var marker = Path.Combine(folder, "started.txt");
            File.WriteAllText(Path.Combine(folder, "DormerioSetup.exe"), "#!/bin/sh\necho setup >> " + marker + "\n");
            File.WriteAllText(Path.Combine(bin, "Dormerio_12.exe"), "#!/bin/sh\necho program >> " + marker + "\n");
            // chmod makes both scripts executable, so the test needs a Unix shell.
            Process.Start("chmod", "-R +x " + folder).WaitForExit();
            try
            {
                DormeRioLaunchHelper.Launch(Path.Combine(folder, "none"));
                DormeRioLaunchHelper.Launch(" ");
                DormeRioLaunchHelper.Launch(folder);
                // Waits up to five seconds for the marker, then 100 ms more, so that an unexpected
                // second start has time to add a line.
                for (int i = 0; i < 500 && !File.Exists(marker); i++) Thread.Sleep(10);
                Thread.Sleep(100);
                Assert.Equal(new[] { "program" }, File.ReadAllLines(marker));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
