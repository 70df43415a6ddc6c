/*
 * Tests how LayoutConfigurationServices combines layout.json files from a source and a working
 * folder. It also fetches the layout named by the source's LayoutConfigUrl into layout-latest.json
 * in the working folder. A source file that fails to parse is skipped, and read URLs come back
 * with a trailing slash.
 */
using System.IO;
using System.Threading;
using Dormerio.Contracts;
using Dormerio.Services;
using Xunit;

namespace Dormerio.Tests
{
    public class LayoutConfigurationTests
    {
        private static string Folder(string layout)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(folder, "layout.json"), layout);
            return folder;
        }

        [Fact]
        public void SourceLayoutComesFirstAndTheLatestLayoutIsDownloadedIntoTheWorkingFolder()
        {
            ServiceProvider.Current.RegisterInstance<ILoggingService>(new LoggingService.ConsoleLogging());
            var latest = Folder("{ \"DownloadUrl\": \"https://latest.example/dl\" }");
            var working = Folder("{ \"DownloadUrl\": \"https://w.example/dl\", \"LayoutConfigUrl\": \"https://w.example/cfg\" }");
            // The source points at the latest folder through a file URI padded with spaces, so the
            // URL is expected to be trimmed and a local folder serves as the download location.
            var source = Folder("{ \"LayoutConfigUrl\": \" " + new System.Uri(latest).AbsoluteUri + " \" }");

            var layout = new LayoutConfigurationServices();
            layout.ReadConfiguration(source, working);
            // The latest layout arrives in the background, so the test polls for up to about five
            // seconds until its DownloadUrl shows.
            for (int i = 0; i < 500 && layout.DownloadUrl != "https://latest.example/dl/"; i++) Thread.Sleep(10);

            Assert.Equal("https://latest.example/dl/", layout.DownloadUrl);
            // LayoutConfigUrl comes from the working folder's layout and not from the source's
            // file URI.
            Assert.Equal("https://w.example/cfg/", layout.LayoutConfigUrl);
            Assert.True(File.Exists(Path.Combine(working, "layout-latest.json")));
        }

        [Fact]
        public void BrokenSourceLayoutFallsBackToTheWorkingFolder()
        {
            ServiceProvider.Current.RegisterInstance<ILoggingService>(new LoggingService.ConsoleLogging());
            var layout = new LayoutConfigurationServices();
            // The broken source yields nothing, so DownloadUrl comes from the working folder.
            // LayoutConfigUrl stays null because neither file supplies it.
            layout.ReadConfiguration(Folder("{ broken"), Folder("{ \"DownloadUrl\": \"https://w.example/dl\" }"));
            Assert.Equal("https://w.example/dl/", layout.DownloadUrl);
            Assert.Null(layout.LayoutConfigUrl);
        }
    }
}
