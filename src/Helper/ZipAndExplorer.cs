/*
 * Builds error-report zip archives from log files in the temp folder, moves them to a final report
 * name or out of the way, and shows a file in Windows Explorer. A preliminary archive path is
 * derived from the engine tag and version. CreateZip, HasZip, AddFileToZip, MoveZip and PurgeZip
 * all fall back to that path when given none, so the usual order is create, add files, then move
 * or purge. ZipFile instead writes a whole archive from a dictionary in one pass. The static
 * onlyAddMode flag, once set, blocks creating, moving and purging while adding still works.
 */
namespace Dormerio.Helper
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Runtime.InteropServices;

    using Dormerio.Contracts;

    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    using IOPath = System.IO.Path;

    /// <summary>Zip and explorer.</summary>
    public static class ZipAndExplorer
    {
        /// <summary>
        /// Process-wide switch read by CreateZip, MoveZip and PurgeZip; only EnableOnlyAddMode sets
        /// it and nothing here clears it.
        /// </summary>
        private static bool onlyAddMode = false;

        /// <summary>Enable only add mode.</summary>
        public static void EnableOnlyAddMode()
        {
            // From here on CreateZip, MoveZip and PurgeZip return false without touching files,
            // while AddFileToZip and ZipFile still run.
            onlyAddMode = true;
            var ls = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
            ls.Log(LogLevel.Verbose, $"EnableOnlyAddMode: {onlyAddMode}", "#L#", "EnableOnlyAddMode");
        }

        /// <summary>Zip file.</summary>
        /// <param name="zipFullName">Zip file full name.</param>
        /// <param name="entryAndFileInfos">Entry name and file infos to put in zip file.</param>
        /// <returns>Success</returns>
        public static bool ZipFile(
          string zipFullName,
          Dictionary<string, FileInfo> entryAndFileInfos)
        {
            var ls = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);

            var compressionLevel = CompressionLevel.Fastest;
            // Taken once, so every entry in the archive carries the same timestamp.
            var now = DateTime.UtcNow;

            try
            {
                // FileMode.Create replaces any file at this path, so the archive holds only the
                // dictionary's entries, named by its keys.
                using (FileStream zipFile = new FileStream(zipFullName, FileMode.Create))
                {
                    using (ZipArchive zipArchive = new ZipArchive(zipFile, ZipArchiveMode.Create))
                    {
                        // One buffer is reused for every file; it is resized to the file's
                        // recorded length and rewound before each copy.
                        var ms = new MemoryStream();
                        foreach (var entryAndFileInfo in entryAndFileInfos)
                        {
                            try
                            {
                                ms.SetLength(entryAndFileInfo.Value.Length);
                                ms.Position = 0;
                                // FileShare.ReadWrite lets a log still held open for writing by
                                // another process be read.
                                using (Stream fs = File.Open(entryAndFileInfo.Value.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    fs.CopyTo(ms);
                                    ms.Position = 0;
                                }
                            }
                            catch (Exception exc)
                            {
                                ls.Log(LogLevel.Error, "Reading " + entryAndFileInfo.Value.FullName + " | " + exc.Message, "#L#", "ZipFile");
                                // A read failure empties the buffer so the length check below
                                // skips this entry; the remaining files are still archived.
                                ms.SetLength(0);
                            }

                            // Empty source files get no entry, just like unreadable ones.
                            if (ms.Length > 0)
                            {
                                try
                                {
                                    var zaEntry = zipArchive.CreateEntry(entryAndFileInfo.Key, compressionLevel);
                                    zaEntry.LastWriteTime = now;
                                    using (var entryStream = zaEntry.Open())
                                    {
                                        ms.CopyTo(entryStream);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // A failed entry is logged and the loop moves on to the next
                                    // file.
                                    ls.Log(LogLevel.Error, "Creating entry " + entryAndFileInfo.Key + " | " + exc.Message, "#L#", "ZipFile");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Only a failure to create, write or close the archive itself returns false;
                // skipped files still yield true.
                ls.Log(LogLevel.Error, "Creating zip file " + exc.Message, "#L#", "ZipFile");
                return false;
            }

            return true;
        }

        /// <summary>Calculate preliminary error zip full name.</summary>
        /// <returns>Calculated full zip name</returns>
        public static string CalculatePreliminaryErrorZipFullName()
        {
            var engine = ServiceProvider.EngineModel;
            var detection = ServiceProvider.DetectionModel;
            // Uses the successor bundle's version when detection found one, else the engine's own.
            // For example, tag Setup with version 2.1.0 gives "Preliminary Error Setup.2.1.0.zip"
            // in the temp folder; the name has no random part, so each call with the same state
            // returns the same path.
            var probation = detection.BundleFromUpdate != null ? detection.BundleFromUpdate.Version : engine.Version;

            var tempPath = IOPath.GetTempPath();
            var result = IOPath.Combine(tempPath, $"Preliminary Error {engine.Tag}.{probation}.zip");
            return result;
        }

        /// <summary>Calculate error zip full name.</summary>
        /// <returns>Calculate zip name.</returns>
        public static string CalculateErrorZipFullName()
        {
            var name = ServiceProvider.DormerioServices.Configuration.Name;
            var tempPath = IOPath.GetTempPath();
            // For example, configured name App gives "Error Report of App_Installer.zip" in the
            // temp folder; that path then goes through Files.NextAvailableFilename to get the
            // result.
            var meFull = $"Error Report of {name}_Installer.zip";
            var proFull = IOPath.Combine(tempPath, meFull);
            var result = Dormerio.Helper.Files.NextAvailableFilename(proFull);

            return result;
        }

        /// <summary>Create zip.</summary>
        /// <param name="zipFullName">Zip file full name.</param>
        /// <returns>Success</returns>
        public static bool CreateZip(string zipFullName = null)
        {
            // In only-add mode an existing preliminary archive is kept instead of being replaced.
            if (onlyAddMode)
            {
                return false;
            }

            zipFullName = zipFullName ?? CalculatePreliminaryErrorZipFullName();
            var ls = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);

            try
            {
                // Disposing an archive with no entries writes a valid empty zip over any existing
                // file, giving AddFileToZip, which opens with FileMode.Open, a file to update.
                using (FileStream zipFile = new FileStream(zipFullName, FileMode.Create))
                {
                    using (ZipArchive zipArchive = new ZipArchive(zipFile, ZipArchiveMode.Create))
                    {
                        //// Empty by intention
                    }
                }

                ls.Log(LogLevel.Error, "Created empty zip file " + zipFullName + ".", "#L#", "CreateZip");
                return true;
            }
            catch (Exception exc)
            {
                ls.Log(LogLevel.Error, "Creating empty zip file " + exc.Message, "#L#", "CreateZip");
                return false;
            }
        }

        /// <summary>Has zip.</summary>
        /// <param name="zipFullName">Zip file full name.</param>
        /// <returns>Success</returns>
        public static bool HasZip(string zipFullName = null)
        {
            zipFullName = zipFullName ?? CalculatePreliminaryErrorZipFullName();

            // Any file that opens and parses as a zip counts, even with no entries; missing files
            // and folders fall under IOException, while other exception types are not caught here.
            try
            {
                using (FileStream zipFile = new FileStream(zipFullName, FileMode.Open, FileAccess.Read))
                {
                    using (ZipArchive zipArchive = new ZipArchive(zipFile, ZipArchiveMode.Read))
                    {
                        return true;
                    }
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Add file to zip.</summary>
        /// <param name="fileToAdd">File to add.</param>
        /// <param name="entryName">Entry name.</param>
        /// <param name="zipFullName">Zip file full name.</param>
        public static void AddFileToZip(
          string fileToAdd,
          string entryName,
          string zipFullName = null)
        {
            var ls = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
            // A null or empty file name adds nothing and only logs.
            if (!string.IsNullOrEmpty(fileToAdd))
            {
                zipFullName = zipFullName ?? CalculatePreliminaryErrorZipFullName();
                try
                {
                    // FileMode.Open needs the archive to exist already, normally from CreateZip;
                    // if it is missing, the outer catch logs it and nothing is added.
                    using (FileStream zipFile = new FileStream(zipFullName, FileMode.Open))
                    {
                        using (ZipArchive zipArchive = new ZipArchive(zipFile, ZipArchiveMode.Update))
                        {
                            // The whole source file is read into memory before any entry is
                            // created, so an unreadable file leaves no empty entry behind.
                            var ms = new MemoryStream();
                            try
                            {
                                using (Stream fs = File.Open(fileToAdd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    fs.CopyTo(ms);
                                    ms.Position = 0;
                                }
                            }
                            catch (Exception exc)
                            {
                                ls.Log(LogLevel.Error, "Reading " + fileToAdd + " | " + exc.Message, "#L#", "AddFileToZip");
                            }

                            if (ms.Length > 0)
                            {
                                try
                                {
                                    // Update mode allows adding to an existing archive;
                                    // CreateEntry does not replace an entry of the same name, so
                                    // adding one name twice stores two entries.
                                    var zaEntry = zipArchive.CreateEntry(entryName, CompressionLevel.Fastest);
                                    zaEntry.LastWriteTime = DateTime.UtcNow;
                                    using (var entryStream = zaEntry.Open())
                                    {
                                        ms.CopyTo(entryStream);

                                        ls.Log(LogLevel.Error, "AddFileToZip: " + fileToAdd + " as " + entryName, "#L#", "AddFileToZip");
                                    }
                                }
                                catch (Exception exc)
                                {
                                    ls.Log(LogLevel.Error, "AddFileToZip: Creating entry " + entryName + " | " + exc.Message, "#L#", "AddFileToZip");
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    ls.Log(LogLevel.Error, "AddFileToZip: Opening zip file " + zipFullName + " | " + exc.Message, "#L#", "AddFileToZip");
                }
            }
            else
            {
                ls.Log(LogLevel.Verbose, "No filename ", "#L#", "AddFileToZip");
            }
        }

        /// <summary>Move zip.</summary>
        /// <param name="destination">Destination file full name.</param>
        /// <param name="path">Zip file full name.</param>
        /// <returns>Success</returns>
        public static bool MoveZip(ref string destination, string path = null)
        {
            bool success = false;
            // In only-add mode nothing moves, destination is left as passed and false is returned.
            if (!onlyAddMode)
            {
                path = path ?? CalculatePreliminaryErrorZipFullName();
                // destination is by reference, so a caller passing null gets back the computed
                // report path.
                destination = destination ?? CalculateErrorZipFullName();

                // The outcome of Files.Move alone decides the return value; only a successful move
                // is logged.
                success = Dormerio.Helper.Files.Move(path, destination, 3, 1000);

                if (success)
                {
                    var ls = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
                    ls.Log(LogLevel.Verbose, "Moved " + path + " to " + destination, "#L#", "MoveZip");
                }
            }

            return success;
        }

        /// <summary>Purge zip.</summary>
        /// <param name="filePath">Zip file full name.</param>
        /// <returns>Success</returns>
        public static bool PurgeZip(string filePath = null)
        {
            if (!onlyAddMode)
            {
                filePath = filePath ?? CalculatePreliminaryErrorZipFullName();

                // A locked archive is refused up front and stays where it is.
                if (Files.IsFileLocked(filePath))
                {
                    return false;
                }

                // The archive is not deleted but moved to a name from Files.NewTempFilename, which
                // frees the preliminary path for a later CreateZip.
                var tmp = Files.NewTempFilename(filePath);
                return Files.Move(filePath, tmp, 3, 1000);
            }

            return false;
        }

        /// <summary>Shows the file selected in the explorer.</summary>
        /// <param name="filePath">File to show.</param>
        /// <returns>Whether it was successful or not.</returns>
        public static bool ShowFileInExplorer(FileInfo filePath)
        {
            if (filePath == null)
            {
                return false;
            }

            if (!filePath.Exists)
            {
                return false;
            }

            if (filePath.Directory == null)
            {
                return false;
            }

            IntPtr directory;
            // SHParseDisplayName turns the folder path into a shell item ID list allocated with
            // the COM allocator, so it is freed with FreeCoTaskMem; zero means parsing failed.
            SHParseDisplayName(filePath.Directory.FullName, IntPtr.Zero, out directory, 0, out _);

            if (directory == IntPtr.Zero)
            {
                return false;
            }

            SHParseDisplayName(filePath.FullName, IntPtr.Zero, out IntPtr file, 0, out _);
            if (file == IntPtr.Zero)
            {
                // The folder's ID list is already allocated and is released before this early
                // return.
                Marshal.FreeCoTaskMem(directory);
                return false;
            }

            IntPtr[] files = new[] { file };

            // The shell call's result is discarded; true is returned once both paths parsed,
            // whatever the call did.
            _ = SHOpenFolderAndSelectItems(directory, (uint)files.Length, files, 0);

            // Both ID lists are released after the call in every path that reached it.
            Marshal.FreeCoTaskMem(file);
            Marshal.FreeCoTaskMem(directory);
            return true;
        }

        /// <summary>
        /// Shell32 entry points used by ShowFileInExplorer; a zero dwFlags asks for the plain
        /// open-and-select behaviour.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, uint dwFlags);

        [DllImport("shell32.dll")]
        private static extern void SHParseDisplayName([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr bindingContext, out IntPtr pidl, uint sfgaoIn, out uint psfgaoOut);

        /// <summary>
        /// Opens the explorer, and goes directly to the file.
        /// Untested without extension!
        /// </summary>
        /// <param name="filePath">Full qualified file path.</param>
        /// <returns>Whether it was successful or not.</returns>
        public static bool ExplorerFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            // The /select switch makes Explorer open the containing folder with this file
            // highlighted; the full path is quoted so spaces stay inside one argument.
            var argument = "/select,\"" + Path.GetFullPath(filePath) + "\"";
            // Process.Start returns without waiting for Explorer, so true means only that the file
            // existed and the launch was issued.
            System.Diagnostics.Process.Start("explorer.exe", argument);

            return true;
        }
    }
}
