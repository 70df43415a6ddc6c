/*
 * Wraps file moves, copies and deletes in a retry loop that sleeps and tries again only when the
 * IOException carries the HResult filtered in each catch, and gives up at once on any other
 * exception. Each of the three reports success as a bool and logs the reason for failure rather
 * than throwing it. The class also picks free file names: NextAvailableFilename inserts a numbered
 * placeholder into a taken path, and GetNextFilename searches for an index with no file behind it.
 * IsFileLocked probes a path by opening it without sharing.
 */
using Dormerio.Contracts;
using System;
using System.IO;

namespace Dormerio.Helper
{
    public static class Files
    {
        /// <summary>
        /// Composite format inserted into a taken name, where {0} becomes the index, so
        /// "report.txt" turns into "report ({0}).txt" and then into "report (1).txt".
        /// </summary>
        static string numberPattern = " ({0})";

        /// <summary>
        /// A retryCount of zero skips the loop and returns false after the final log. The sleep
        /// also runs after the last locked attempt, so with the defaults a file that stays locked
        /// costs about three seconds before false comes back.
        /// </summary>
        public static bool Move(string sourceFilePath, string newFilePath, int retryCount = 3, int retryDelay = 1000)
        {
            var loggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
            for (int attempt = 0; attempt < retryCount; attempt++) {
                try {
                    System.IO.File.Move(sourceFilePath, newFilePath);
                    return true;
                }
                catch (IOException ex) when (ex.HResult == -2147024864) {
                    // File is locked, retry after a delay
                    loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, $"File is locked, retrying... Attempt {attempt + 1} of {retryCount}");
                    System.Threading.Thread.Sleep(retryDelay);
                }
                catch (Exception ex) {
                    loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, $"Error renaming file from {sourceFilePath} to {newFilePath}: {ex.Message}");
                    return false;
                }
            }
            loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, $"Failed to rename file from {sourceFilePath} to {newFilePath} after {retryCount} attempts.");
            return false;
        }

        public static bool Copy(string sourceFilePath, string destinationFilePath, int retryCount = 3, int retryDelay = 1000)
        {
            var loggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
            for (int attempt = 0; attempt < retryCount; attempt++) {
                try {
                    // The true flag overwrites an existing destination, so an existing target is
                    // not a failure here.
                    System.IO.File.Copy(sourceFilePath, destinationFilePath, true);
                    return true;
                }
                catch (IOException ex) when (ex.HResult == -2147024864) {
                    // File is locked, retry after a delay
                    loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, $"File is locked, retrying... Attempt {attempt + 1} of {retryCount}");
                    System.Threading.Thread.Sleep(retryDelay);
                }
                catch (Exception ex) {
                    loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, $"Error copying file from {sourceFilePath} to {destinationFilePath}: {ex.Message}");
                    return false;
                }
            }
            loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, $"Failed to copy file from {sourceFilePath} to {destinationFilePath} after {retryCount} attempts.");
            return false;
        }

        public static bool Delete(string filePath, int retryCount = 3, int retryDelay = 1000)
        {
            var loggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
            for (int attempt = 0; attempt < retryCount; attempt++) {
                try {
                    // A missing file returns false at once without any retry, so the result alone
                    // does not tell it apart from a failed delete.
                    if (System.IO.File.Exists(filePath)) {
                        System.IO.File.Delete(filePath);
                        return true;
                    }
                    else {
                        loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, $"File not found: {filePath}");
                        return false;
                    }
                }
                catch (IOException ex) when (ex.HResult == -2147024864) {
                    // File is locked, retry after a delay
                    loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, $"File is locked, retrying... Attempt {attempt + 1} of {retryCount}");
                    System.Threading.Thread.Sleep(retryDelay);
                }
                catch (Exception ex) {
                    loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, $"Error deleting file {filePath}: {ex.Message}");
                    return false;
                }
            }
            loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, $"Failed to delete file {filePath} after {retryCount} attempts.");
            return false;
        }

        /// <summary>
        /// Resolves the pattern against the current user's temp folder and only returns a name; no
        /// file is created here.
        /// </summary>
        public static string NewTempFilename(string pattern) {
            if (pattern == null) {
                throw new ArgumentNullException("pattern");
            }
            return NextAvailableFilename(Path.Combine(Path.GetTempPath(), pattern));
        }

        public static string NextAvailableFilename(string path)
        {
            if (!File.Exists(path)) { return path; }
            // Path.GetExtension yields only the last extension, so "a.tar.gz" becomes "a.tar
            // ({0}).gz".
            if (Path.HasExtension(path)) { return (GetNextFilename(path.Insert(path.LastIndexOf(Path.GetExtension(path)), numberPattern))); }
            return GetNextFilename(path + numberPattern);
        }

        /// <summary>
        /// Checks if a file is locked by attempting to open it with exclusive access.
        /// </summary>
        /// <param name="filePath">The path to the file to check.</param>
        /// <returns>True if the file is locked, false otherwise.</returns>
        public static bool IsFileLocked(string filePath)
        {
            // FileShare.None makes the open fail while any other handle is open on the file; the
            // using block closes the stream straight away.
            try {
                using (FileStream stream = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None)) {
                    stream.Close();
                }
            }
            catch (IOException exc) when (exc.HResult == -2147024864) {
                // File is locked
                return true;
            }
            catch (Exception) {
                // Any other exception, such as one for a missing file or denied access, also
                // reports the file as locked.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Probes index 1, then doubles an upper bound until no file has that index, then bisects.
        /// With "a (1)" to "a (3)" present: 2 exists so min is 2 and max is 4; 4 is free; pivot 3
        /// exists so min becomes 3; max equals min + 1, giving "a (4)". If the numbering has gaps,
        /// the result is a free index just after a taken one, not necessarily the lowest free
        /// index.
        /// </summary>
        static string GetNextFilename(string pattern)
        {
            string tmp = string.Format(pattern, 1);
            // Formatting with 1 leaves a pattern without a placeholder unchanged, which is how the
            // missing placeholder is detected.
            if (tmp == pattern) { throw new ArgumentException("The pattern must include an index place-holder", "pattern"); }

            if (!File.Exists(tmp)) { return tmp; }

            int min = 1;
            int max = 2; // Start from max, in case nextFilename(min) does not exist

            while (File.Exists(string.Format(pattern, max))) {
                min =  max;
                max *= 2;
            }

            // Invariant: index min is taken and index max is free, and the loop narrows them until
            // they are adjacent.
            while (max != min + 1) {
                int pivot = (max + min) / 2;
                if (File.Exists(string.Format(pattern, pivot))) { min = pivot; }
                else { max = pivot; }
            }
            return string.Format(pattern, max);
        }
    }
}
