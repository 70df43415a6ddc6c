using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dormerio.Helper
{
    /// <summary>
    /// The Dormerio launch helper
    /// </summary>
    public static class DormeRioLaunchHelper
    {
        /// <summary>
        /// Only file names containing "Dormerio_", digits and ".exe" pass, e.g. Dormerio_12.exe; the
        /// wildcard search alone would also accept names such as DormerioSetup.exe.
        /// </summary>
        private static string regexString = @"Dormerio_\d+\.exe";

        /// <summary>
        /// Launch the latest Dormerio version
        /// </summary>
        /// <param name="progPath">the path to the latest Dormerio version</param>
        public static void Launch(string progPath)
        {
            // Any exception, such as a missing folder or denied access, is only written to the
            // console, so a failed launch never stops the caller.
            try
            {
                // If dormerio program path is empty, just return
                if (string.IsNullOrWhiteSpace(progPath))
                {
                    return;
                }

                // Find the location of Dormerio in the folder and sub-folders
                string[] files = Directory.GetFiles(progPath, "Dormerio*.exe", SearchOption.AllDirectories);
                Regex searchTerm = new Regex(regexString);
                // GetFiles gives no fixed order, so with several matching files which one starts
                // is not fixed.
                string file = files.FirstOrDefault(x => searchTerm.IsMatch(Path.GetFileName(x)));

                // If no path was found, exit the method
                if (string.IsNullOrWhiteSpace(file))
                {
                    return;
                }

                // Launch the Dormerio application, as a new process
                using (Process launch = new Process())
                {
                    launch.StartInfo.UseShellExecute = true;
                    launch.StartInfo.FileName = file;
                    launch.StartInfo.CreateNoWindow = true;
                    // Disposing the Process object afterwards only frees its handle; the started
                    // program keeps running.
                    launch.Start();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
