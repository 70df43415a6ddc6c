using Dormerio.Contracts;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Dormerio.Helper
{
    /// <summary>
    /// Extension class for <see cref="LogHelper"/>
    /// </summary>
    public static class LogHelperExtension
    {
        /// <summary>
        /// Extension for logging
        /// </summary>
        /// <param name="str">This string value</param>
        /// <param name="log">Reference to the log helper</param>
        public static void ExtendLog(this string str, LogHelper log)
        {
            // Null, empty and whitespace-only strings are dropped, so callers can pass optional
            // text without checking it.
            if (!string.IsNullOrWhiteSpace(str))
            {
                log.Log(LogLevel.Verbose, str);
            }
        }

        /// <summary>
        /// Extension for logging
        /// </summary>
        /// <param name="str">This string value</param>
        /// <param name="logging">Reference to the logging service</param>
        public static void StringLogging(this string str, ILoggingService logging)
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                // Goes straight to the logging service with tag "#L#" rather than being queued in
                // a LogHelper.
                logging.Log(LogLevel.Verbose, str, "#L#");
            }
        }
    }
}
