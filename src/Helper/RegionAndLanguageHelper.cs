using Dormerio.Enums;
using System.Runtime.InteropServices;
using System.Text;

namespace Dormerio.Helper
{
    /// <summary>
    /// The region and language helper class
    /// </summary>
    public static class RegionAndLanguageHelper
    {
        /// <summary>
        /// Gets the machine current location
        /// </summary>
        /// <param name="type">The SysGeo type</param>
        /// <returns>Return the system geo value</returns>
        public static string GetMachineCurrentLocation(SysGeoType type)
        {
            // Nation-level geo id from the user's location setting, which can differ from the
            // display language.
            int ID = GetUserGeoID(GeoClass.Nation);
            // The LCID sets the language of the returned text, e.g. a country name in the user's
            // default language.
            int LCID = GetUserDefaultLCID();
            StringBuilder inBuff = new StringBuilder(100);
            // The return value is not checked; if the call fails the builder stays empty and an
            // empty string is returned.
            GetGeoInfo(ID, (int)type, inBuff, inBuff.Capacity, LCID);
            // Trim removes padding around the returned value.
            return inBuff.ToString().Trim();
        }

        /// <summary>
        /// Gets the userdefault language
        /// </summary>
        /// <returns>Return the language Id</returns>
        [DllImport("kernel32.dll")]
        private static extern int GetUserDefaultLCID();

        /// <summary>
        /// Gets the user geography id
        /// </summary>
        /// <param name="geoClass">The geo class</param>
        /// <returns>Returns the geography id</returns>
        [DllImport("kernel32.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        private static extern int GetUserGeoID(GeoClass geoClass);

        /// <summary>
        /// Gets the geographic information
        /// </summary>
        /// <param name="geoid">The geo ID</param>
        /// <param name="geoType">The geo type</param>
        /// <param name="lpGeoData">The geo data</param>
        /// <param name="cchData">Size of the character, pointed to by lpGeoData pointer</param>
        /// <param name="langid">The lang ID</param>
        /// <returns>Returns the geography information</returns>
        [DllImport("kernel32.dll")]
        private static extern int GetGeoInfo(int geoid, int geoType, StringBuilder lpGeoData, int cchData, int langid);
    }
}
