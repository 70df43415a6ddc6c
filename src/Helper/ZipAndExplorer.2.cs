using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

namespace Dormerio.Helper
{
    /// <summary>
    /// Helpers for packing installer files into a zip archive and for showing a single file in the
    /// Windows file manager.
    /// </summary>
    public static class ZipAndExplorer
    {
        /// <summary>Takes a list of files and adds them to a zip file.</summary>
        /// <param name="zipFullName">The full path to the new zip file.</param>
        /// <param name="entryAndFileInfos">The entries to the zip and their associated files.</param>
        /// <returns>True if successful; otherwise, false.</returns>
        public static bool ZipFile(string zipFullName, Dictionary<string, FileInfo> entryAndFileInfos)
        {
            // Every entry uses this level, which favours speed over archive size.
            System.IO.Compression.CompressionLevel compressionLevel = System.IO.Compression.CompressionLevel.Fastest;
            Contracts.ILoggingService loggingService = ServiceProvider.Current.GetService <Contracts.ILoggingService>(Contracts.ErrorAction.Exception);
            // Taken once so every entry carries the same LastWriteTime instead of each source
            // file's own time.
            DateTime now = DateTime.UtcNow;

            try
            {
                // FileMode.Create replaces any existing file at this path.
                using (System.IO.FileStream zipToOpen = new System.IO.FileStream(zipFullName, System.IO.FileMode.Create))
                {
                    using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(zipToOpen, System.IO.Compression.ZipArchiveMode.Create))
                    {
                        // One buffer is reused for all files. Each file is read fully into memory
                        // before its entry is created, so a file that fails to read never leaves a
                        // half-written entry.
                        using (MemoryStream memFileStream = new MemoryStream())
                        {
                            foreach (KeyValuePair<string, FileInfo> kv in entryAndFileInfos)
                            {
                                try
                                {
                                    // Reset the memory stream.
                                    memFileStream.SetLength(kv.Value.Length);
                                    memFileStream.Position = 0;

                                    // FileShare.ReadWrite lets the file be read even while another
                                    // process still has it open for writing.
                                    using (Stream fileToCompressStream = System.IO.File.Open(kv.Value.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    {
                                        fileToCompressStream.CopyTo(memFileStream);
                                        // Rewound so the copy into the entry starts at the first
                                        // byte.
                                        memFileStream.Position = 0;
                                    }
                                }
                                catch (Exception e)
                                {
                                    loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, "Reading " + kv.Value.FullName + " | " + e.Message, "#L#");
                                    // A zero length marks the read as failed, so the check below
                                    // skips the entry.
                                    memFileStream.SetLength(0);
                                }

                                // Zero length covers both a failed read and an empty source file;
                                // neither gets an entry.
                                if (memFileStream.Length > 0)
                                {
                                    try
                                    {
                                        // Entry names come from the dictionary keys, so they are
                                        // unique within the archive.
                                        System.IO.Compression.ZipArchiveEntry readmeEntry = archive.CreateEntry(kv.Key, compressionLevel);
                                        readmeEntry.LastWriteTime = now;

                                        using (Stream writer = readmeEntry.Open())
                                        {
                                            memFileStream.CopyTo(writer);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A failed entry is logged and the remaining files are
                                        // still processed.
                                        loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, "Creating entry " + kv.Key + " | " + e.Message, "#L#");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only failures outside the per-file handlers end up here, such as creating the
                // zip file or finishing the archive when it is disposed.
                loggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, "Creating zip file " + e.Message, "#L#");
                return false;
            }

            // True even when some files were skipped; those appear only in the log.
            return true;
        }

        [DllImport("shell32.dll")]
        static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder
                                                     , uint cidl
                                                     , [MarshalAs(UnmanagedType.LPArray)]
                                                       IntPtr[] apidl
                                                     , uint dwFlags);

        [DllImport("shell32.dll")]
        static extern void SHParseDisplayName([MarshalAs(UnmanagedType.LPWStr)]
                                              string name
                                              , IntPtr bindingContext
                                              , out IntPtr pidl
                                              , uint sfgaoIn
                                              , out uint psfgaoOut);

        /// <summary>Shows the file in windows explorer.</summary>
        /// <param name="filePath">The file path.</param>
        public static bool ShowFileInExplorer(FileInfo filePath)
        {
            // Both start at zero so the finally block can free them even if parsing stops early;
            // freeing a zero pointer does nothing.
            IntPtr dirPidl = IntPtr.Zero, filePidl = IntPtr.Zero;

            if (filePath == null)
                return false;

            if (!filePath.Exists)
                return false;

            if (filePath.Directory == null)
                return false;

            try
            {
                // No attributes are requested, and the returned attributes are discarded.
                SHParseDisplayName(filePath.Directory.FullName, IntPtr.Zero, out dirPidl, 0, out uint _);
                if (dirPidl == IntPtr.Zero)
                    return false;

                SHParseDisplayName(filePath.FullName, IntPtr.Zero, out filePidl, 0, out uint _);
                if (filePidl == IntPtr.Zero)
                    return false;

                IntPtr[] fileArray = new IntPtr[] { filePidl };
                // The folder opens with exactly this one item selected. The call's result is not
                // checked, so true only means the call was made.
                SHOpenFolderAndSelectItems(dirPidl, (uint)fileArray.Length, fileArray, 0);
            }
            finally
            {
                // Both ID lists are allocated by the shell and must be released with the COM task
                // allocator.
                Marshal.FreeCoTaskMem(filePidl);
                Marshal.FreeCoTaskMem(dirPidl);
            }

            return true;
        }

        /// <summary>
        /// Opens windows explorer and selects the file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public static bool ExplorerFile(string filePath)
        {
            if (!System.IO.File.Exists(filePath))
            {
                return false;
            }

            // Relative paths are expanded before they are handed to explorer.exe.
            filePath = System.IO.Path.GetFullPath(filePath);
            // The quotes keep a path containing spaces as one argument.
            System.Diagnostics.Process.Start("explorer.exe", string.Format("/select,\"{0}\"", filePath));
            return true;
        }
    }
}
