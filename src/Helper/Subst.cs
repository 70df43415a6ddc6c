namespace Dormerio.Helper
{
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Reads the drive mappings made with SUBST.
    /// </summary>
    public static class Subst
    {
        /// <summary>
        /// Gets the folder that a SUBST drive stands for.
        /// </summary>
        /// <param name="driveLetter">The drive letter, for example 'S'.</param>
        /// <returns>The mapped folder, for example "C:\data", or an empty string when the drive is no SUBST drive.</returns>
        public static string GetDriveMapping(char driveLetter)
        {
            var target = new StringBuilder(260);
            if (QueryDosDevice(driveLetter + ":", target, target.Capacity) == 0)
            {
                return string.Empty;
            }

            // A SUBST drive maps to a DOS path such as "\??\C:\data"; other drives map to devices.
            string device = target.ToString();
            return device.StartsWith(@"\??\") ? device.Substring(4) : string.Empty;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int QueryDosDevice(string deviceName, StringBuilder targetPath, int max);
    }
}
