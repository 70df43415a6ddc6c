/*
 * Loads layout settings for the setup from up to three JSON sources and exposes two URLs picked
 * from them. ReadConfiguration must run first. It loads layout.json from the working folder as the
 * fallback configuration and layout.json from the start setup folder as the preferred one. It then
 * starts an asynchronous download whose result, when it succeeds, replaces the preferred
 * configuration. DownloadUrl and LayoutConfigUrl take whichever configuration currently holds a
 * non-empty value, so their results can change once the download completes.
 */
using Dormerio.Contracts;
using Dormerio.Properties;
using Dormerio.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Windows;

namespace Dormerio
{
    public class LayoutConfigurationServices
    {
        /// <summary>
        /// Preferred configuration, from the start setup folder and later from the downloaded file;
        /// stays null when neither was read.
        /// </summary>
        private LayoutConfiguration LayoutConfiguration { get; set; } = null;
        /// <summary>
        /// Fallback configuration from the working folder, consulted only for values the preferred
        /// one leaves null or empty.
        /// </summary>
        private LayoutConfiguration DefaultLayoutConfiguration { get; set; } = null;
        private string LayoutFileName { get; set; } = "layout.json";
        private string LatestLayoutFileName { get; set; } = "layout-latest.json";
        public LayoutConfigurationServices()
        {
        }
        /// <summary>
        /// Falls back per property: if the preferred configuration has no DownloadUrl but the
        /// fallback has one, the fallback's value is returned; null when both lack it.
        /// </summary>
        public string DownloadUrl { get => !string.IsNullOrEmpty(LayoutConfiguration?.DownloadUrl) ? LayoutConfiguration?.DownloadUrl : DefaultLayoutConfiguration?.DownloadUrl; }
        public string LayoutConfigUrl { get => !string.IsNullOrEmpty(LayoutConfiguration?.LayoutConfigUrl) ? LayoutConfiguration?.LayoutConfigUrl : DefaultLayoutConfiguration?.LayoutConfigUrl; }

        public void ReadConfiguration(string startSetupFolder, string workingFolder)
        {
            var pathToWorkingFolderLayoutConfig = Path.Combine(workingFolder, LayoutFileName);
            var pathToStartFolderLayoutConfig = Path.Combine(startSetupFolder, LayoutFileName);

            // Each file is read in its own try, so a missing or malformed fallback does not stop
            // the preferred file from loading; errors are only logged and the property keeps its
            // earlier value.
            try
            {
                if (File.Exists(pathToWorkingFolderLayoutConfig))
                {
                    var jsonContent = File.ReadAllText(pathToWorkingFolderLayoutConfig);
                    DefaultLayoutConfiguration = JsonConvert.DeserializeObject<LayoutConfiguration>(jsonContent);
                }
            }
            catch (Exception ex)
            {
                LoggingService?.Log(LogLevel.Error, ex.Message, "#L#");
            }

            try
            {
                if (File.Exists(pathToStartFolderLayoutConfig))
                {
                    var jsonContent = File.ReadAllText(pathToStartFolderLayoutConfig);
                    LayoutConfiguration = JsonConvert.DeserializeObject<LayoutConfiguration>(jsonContent);
                }
            }
            catch (Exception ex)
            {
                LoggingService?.Log(LogLevel.Error, ex.Message, "#L#");
            }

            // Runs after both reads because LayoutConfigUrl, which picks the download address,
            // depends on them.
            DownloadLatestLayoutConfiguration(workingFolder);
        }
        private void DownloadLatestLayoutConfiguration(string workingFolder)
        {
            if (!string.IsNullOrEmpty(LayoutConfigUrl))
            {
                // Plain concatenation relies on OnDeserialized having appended a slash: a
                // LayoutConfigUrl read as ' cfg ' becomes 'cfg/', giving 'cfg/layout.json'.
                var uriToDownload = LayoutConfigUrl + LayoutFileName;
                // Saved under a different name so the working folder's layout.json, the fallback,
                // is not overwritten.
                var destinationPath = Path.Combine(workingFolder, LatestLayoutFileName);
                try
                {
                    using (var client = new WebClient())
                    {
                        // Also runs when the download fails or is cancelled; then an older
                        // layout-latest.json from an earlier run is not loaded.
                        client.DownloadFileCompleted += (o, e) => {
                            var downloaded = e.Error == null && !e.Cancelled;
                            LoggingService?.Log(LogLevel.Verbose, uriToDownload + (downloaded ? " downloaded." : " not downloaded."), "#L#");
                            try
                            {
                                if (downloaded && File.Exists(destinationPath))
                                {
                                    var jsonContent = File.ReadAllText(destinationPath);
                                    // This assignment can happen after ReadConfiguration has
                                    // returned, so earlier reads of DownloadUrl saw only the
                                    // startup values.
                                    LayoutConfiguration = JsonConvert.DeserializeObject<LayoutConfiguration>(jsonContent);
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingService?.Log(LogLevel.Error, ex.Message, "#L#");
                            }
                        };
                        client.DownloadFileAsync(new Uri(uriToDownload), destinationPath);
                    }
                }
                catch (Exception webEx)
                {
                    // Only failures raised while starting the download land here, such as a
                    // malformed address rejected by new Uri; a WebException is logged with its
                    // numeric Status, others with their message.
                    if (webEx is WebException)
                    {
                        var webEx2 = ((WebException)webEx);
                        var messageType = (int)webEx2.Status;
                        LoggingService?.Log(LogLevel.Error, "Download of " + uriToDownload + " failed" + " (" + messageType + ")", "#L#");
                    }
                    else
                    {
                        LoggingService?.Log(LogLevel.Error, "Download of " + uriToDownload + " failed" + " (" + webEx.Message + ")", "#L#");
                    }
                }
            }
        }
        /// <summary>
        /// Resolved on every access; the ?. calls above skip logging if this yields null.
        /// </summary>
        private ILoggingService LoggingService => ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
    }

    public class LayoutConfiguration
    {
        public string DownloadUrl { get; set; }
        public string LayoutConfigUrl { get; set; }

        /// <summary>
        /// Json.NET calls this after filling the object, so both URLs end up trimmed and ending in
        /// '/'; null stays null and an empty or blank value becomes or stays empty.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            DownloadUrl = DownloadUrl?.Trim();
            if (!string.IsNullOrEmpty(DownloadUrl) && !DownloadUrl.EndsWith("/"))
            {
                DownloadUrl = DownloadUrl + "/";
            }

            LayoutConfigUrl = LayoutConfigUrl?.Trim();
            if (!string.IsNullOrEmpty(LayoutConfigUrl) && !LayoutConfigUrl.EndsWith("/"))
            {
                LayoutConfigUrl = LayoutConfigUrl + "/";
            }
        }
    }
}
