/*
 * Checks that Files.NextAvailableFilename moves off a name already in use, and that
 * ZipAndExplorer.ZipFile stores each file under its dictionary key and leaves out files of zero
 * length. The assembly attribute turns off parallel runs for every test class in the assembly.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dormerio.Contracts;
using Dormerio.Helper;
using Dormerio.Services;
using Xunit;

// ServiceProvider is one instance for the whole program: the tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dormerio.Tests
{
    public class ZipAndExplorerTests
    {
        [Fact]
        public void LogsAreZippedUnderTheNextFreeNameAndEmptyLogsAreLeftOut()
        {
            ServiceProvider.Current.RegisterInstance<ILoggingService>(new LoggingService.ConsoleLogging());
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(folder, "setup.log"), "installed");
            File.WriteAllText(Path.Combine(folder, "empty.log"), string.Empty);
            // A file already holds the report name, so the next free name has to differ from it.
            var taken = Path.Combine(folder, "Error Report.zip");
            File.WriteAllText(taken, "an earlier report");

            var zip = Files.NextAvailableFilename(taken);
            Assert.NotEqual(taken, zip);
            // Each key becomes the entry's name inside the archive.
            var logs = new Dictionary<string, FileInfo>
            {
                ["setup.log"] = new FileInfo(Path.Combine(folder, "setup.log")),
                ["empty.log"] = new FileInfo(Path.Combine(folder, "empty.log")),
            };
            // ZipFile returns true, and empty.log is not written because it has no content.
            Assert.True(ZipAndExplorer.ZipFile(zip, logs));
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Equal(new[] { "setup.log" }, archive.Entries.Select(e => e.FullName));
                // The entry holds the file's content unchanged.
                Assert.Equal("installed", new StreamReader(archive.Entries[0].Open()).ReadToEnd());
            }

            Directory.Delete(folder, true);
        }
    }
}
