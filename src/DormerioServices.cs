/*
 * Reads the installer's build configuration from a file named by a static path, adds an optional
 * per-user tweak file from the user profile on top of it, turns version numbers into display text,
 * and reads installer values from the 64-bit HKLM registry view. Configuration loads lazily, so
 * FullNameOfSource must be set before Configuration or RunningBundleDisplayVersion is first read.
 * BuildFromNumber formats a version's Minor part and appends a timestamp that BuildFromMsiNumber
 * derives from the engine's version. The static registry readers share one key layout under
 * SOFTWARE\DORMEBEX, built from a build tag and a main release.
 */
namespace Dormerio
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using Microsoft.Win32;

    public class DormerioServices
    {
        /// <summary>
        /// Starts as a new BuildConfiguration, and the Configuration getter replaces it with a
        /// loaded one whenever its Valid flag is false.
        /// </summary>
        private BuildConfiguration buildConfiguration;

        public DormerioServices()
        {
            this.buildConfiguration = new BuildConfiguration();
        }

        /// <summary>
        /// Can be set from outside but only Configuration reads it; a null path or a path to a
        /// missing file makes ReadBuildConfiguration return an unloaded configuration.
        /// </summary>
        public static string FullNameOfSource { private get; set; }

        public BuildConfiguration Configuration
        {
            get
            {
                // The file is read again on every access for as long as the held configuration is
                // not valid, so a missing or bad file is reread each time rather than once.
                if (!this.buildConfiguration.Valid)
                {
                    string path = DormerioServices.FullNameOfSource;
                    this.buildConfiguration = DormerioServices.ReadBuildConfiguration(path);
                }

                return this.buildConfiguration;
            }
        }

        /// <summary>
        /// A null FileVersion gives an empty string, because BuildFromNumber returns early on null.
        /// </summary>
        public string RunningBundleDisplayVersion => this.BuildFromNumber(this.Configuration.FileVersion);

        public static BuildConfiguration ReadBuildConfiguration(string path)
        {
            BuildConfiguration buildConfiguration = new BuildConfiguration();

            // When the file does not exist, nothing is read or checked and the new
            // BuildConfiguration is returned as it was created.
            if (File.Exists(path))
            {
                // Any exception while reading is logged and swallowed, so whatever was read before
                // the failure still goes through CheckValid below.
                try
                {
                    buildConfiguration.GetContentFromFile(File.OpenText(path));
                }
                catch
                {
                    ServiceProvider.ILoggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, "Failed to read the configuration file " + path, "#L#");
                }

                buildConfiguration.CheckValid();
                // The per-user tweak file is looked for only when the main file produced a valid
                // configuration.
                if (buildConfiguration.Valid)
                {
                    FileInfo configurationFileInfo = new FileInfo(path);
                    // The tweak file sits directly in the user profile folder and is named
                    // Tag.Version.FileName; for example Tag "X", Version "5" and a main file
                    // "setup.cfg" give "X.5.setup.cfg".
                    var userpath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), String.Join(".", buildConfiguration.Tag, buildConfiguration.Version, configurationFileInfo.Name));
                    try
                    {
                        // A missing tweak file is logged at verbose level only and is not an
                        // error, while a failed read is logged as an error.
                        if (File.Exists(userpath))
                        {
                            buildConfiguration.GetTweakFromFile(File.OpenText(userpath));
                        }
                        else
                        {
                            ServiceProvider.ILoggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Missing existence of user's configuration file " + userpath, "#L#");
                        }
                    }
                    catch
                    {
                        ServiceProvider.ILoggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, "Failed to read the user's configuration file " + userpath, "#L#");
                    }
                }
            }

            return buildConfiguration;
        }

        /// <summary>
        /// This converts the minor and build parts of a version, counted as minutes since 1/4/2018, into a date and time
        /// </summary>
        /// <param name="v">Version to read: 1.2018.1.2828</param>
        /// <returns>Human readable date & time without time zone, reader has to know that</returns>
        public string BuildFromMsiNumber(Version v)
        {
            // Parsing the start point with a fixed en-US culture keeps its month and day order the
            // same whatever the machine's culture is.
            var cultureInfo = CultureInfo.CreateSpecificCulture("en-US");
            var start = DateTime.Parse("1/4/2018 00:00", cultureInfo);
            // Minor is the high part and Build the low part of one minute count: 0x10000 is 65536,
            // so Minor 1 and Build 2828 give 65536 + 2828 = 68364 minutes after the start.
            var minute = v.Minor * 0x10000 + v.Build;
            var result = start.AddMinutes(minute);
            // The output uses the current UI culture's short date pattern and short time pattern,
            // joined by a single space.
            return result.ToString(CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern) + " " + result.ToString(CultureInfo.CurrentUICulture.DateTimeFormat.ShortTimePattern);
        }

        /// <summary>
        /// This converts a Version like 1.2018.1.2828 into 02-0-28 (Year-PhaseDevelopment-Build)
        /// </summary>
        /// <param name="v">Version to read: 1.2018.1.2828</param>
        /// <returns>Year-PhaseDevelopment-Build</returns>
        public string BuildFromNumber(Version v)
        {
            // A null version yields an empty string and skips the engine lookup.
            if (v == null)
            {
                return string.Empty;
            }

            // Only the Minor part of v is decoded; its Major, Build and Revision are not used.
            int build = v.Minor;

            // The timestamp comes from the engine's version, not from v, and this line throws
            // InvalidOperationException if no EngineModel is registered.
            var version = ServiceProvider.EngineModel.Version;
            var timestamp = " ( " + this.BuildFromMsiNumber(version) + " ) ";

            // The last two decimal digits of Minor choose the kind of build and the remaining
            // digits are added to 2010 as the year; Minor 1203 gives major 3 and offset 12, so the
            // year is 2010 + 12.
            int major = build % 100;
            int offset = build / 100;
            int year = 2010 + offset;
            if (major == 0)
            {
                return string.Format("{0} WIP", year) + timestamp;
            }
            else if (major == 1)
            {
                return string.Format("{0} Alpha | Beta | RC", year) + timestamp;
            }
            else if (major == 2)
            {
                return year.ToString() + timestamp;
            }
            else if (major >= 3 && major < 10)
            {
                int phase = major - 2;

                return string.Format("{0}-0-{1}", year, phase) + timestamp;
            }
            else if (major >= 10 && major < 50)
            {
                int phase = major - 10;

                return string.Format("{0}-1-{1}", year, phase) + timestamp;
            }
            else if (major >= 50 && major < 53)
            {
                int phase = major - 50;

                return string.Format("{0}-0-{1}", year, phase) + timestamp;
            }
            else if (major >= 53 && major < 90)
            {
                int phase = major - 53;

                return string.Format("{0}-1-{1}", year, phase) + timestamp;
            }
            else if (offset == 9 && major == 99)
            {
                return this.Configuration.Name + " Codeline" + timestamp;
            }
            else if (major == 96 || major == 97)
            {
                return string.Format("{0}/Verification", year) + timestamp;
            }
            else
            {
                return string.Format("{0} New Technology", year) + timestamp;
            }
        }

        public static System.Collections.Generic.Dictionary<string, string> ReadKeyValueFile(TextReader tr)
        {
            // Keys compare ignoring case with the invariant culture, so "Name" and "NAME" are the
            // same key, and a second line with such a key makes Add throw an ArgumentException.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            string line = null;

            while ((line = tr.ReadLine()) != null)
            {
                var delimiter = line.IndexOf('=');
                // Lines are split at the first '=' only, so "Path=a=b" gives key "Path" and value
                // "a=b"; lines without '=' or starting with '=' are skipped, and neither key nor
                // value is trimmed.
                if (delimiter > 0)
                {
                    var key = line.Substring(0, delimiter);
                    var value = line.Substring(delimiter + 1);
                    map.Add(key, value);
                }
            }

            return map;
        }

        public static bool ReadFromSetupValues(string BuildTag, string DormerioMainRelease, out string result, params string[] values)
        {
            result = string.Empty;
            // A release of "5" opens the "5.0" subkey, and the values are read from its Setup
            // subkey.
            string registryReleasePath = string.Format("SOFTWARE\\DORMEBEX\\{0}\\{1}.0", BuildTag, DormerioMainRelease);
            // Opening the 64-bit view explicitly makes a 32-bit process read the same keys as a
            // 64-bit one instead of the redirected WOW6432Node keys.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey(registryReleasePath + "\\Setup"))
            {
                if (key != null)
                {
                    foreach (var value in values)
                    {
                        // Missing values default to empty, and non-string values become null
                        // through the as cast; both are skipped by the whitespace check.
                        var data = key.GetValue(value, string.Empty) as string;
                        if (!string.IsNullOrWhiteSpace(data))
                        {
                            // Values with text are concatenated in the order given with no
                            // separator, so "C:\App\" and "bin" give "C:\App\bin".
                            result = result + data;
                        }
                    }
                }
            }

            // The outcome is logged even when the key is missing, and the method returns true only
            // if at least one value had non-whitespace text.
            ServiceProvider.ILoggingService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Standard, "Registry " + registryReleasePath + "\\Setup:" + string.Join(",", values) + " = " + result + ".", "#L#");
            return !string.IsNullOrEmpty(result);
        }

        public static string ReadFromInstallRootValues(string BuildTag, string DormerioMainRelease, params string[] values)
        {
            var result = string.Empty;
            string registryReleasePath = string.Format("SOFTWARE\\DORMEBEX\\{0}\\{1}.0", BuildTag, DormerioMainRelease);
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey(registryReleasePath + "\\InstallRoot"))
            {
                if (key != null)
                {
                    foreach (var value in values)
                    {
                        var data = key.GetValue(value, string.Empty) as string;
                        if (!string.IsNullOrWhiteSpace(data))
                        {
                            result += data;
                        }
                    }

                    // Returns an empty string when the InstallRoot key exists but no value has
                    // text, and null when the key itself is missing; unlike the Setup reader, this
                    // one logs nothing.
                    return result;
                }
            }

            return null;
        }

        public static string ReadLanguageFromSettings(Dormerio.Contracts.IRegAndVersion rav)
        {
            if (rav != null)
            {
                string registryReleasePath = string.Format("SOFTWARE\\DORMEBEX\\{0}\\{1}.0", rav.Reg, rav.Version);
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(registryReleasePath + "\\Settings"))
                {
                    if (key != null)
                    {
                        var data = key.GetValue("Language", string.Empty) as string;
                        // A non-string value becomes null through the as cast and ends in the
                        // empty string, the same result as a null rav or a missing Settings key.
                        if (data != null)
                        {
                            return data;
                        }
                    }
                }
            }

            return string.Empty;
        }

        public static string ReadCountryFromSettings(Dormerio.Contracts.IRegAndVersion rav)
        {
            if (rav != null)
            {
                string registryReleasePath = string.Format("SOFTWARE\\DORMEBEX\\{0}\\{1}.0", rav.Reg, rav.Version);
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(registryReleasePath + "\\Settings"))
                {
                    if (key != null)
                    {
                        var data = key.GetValue("Country", string.Empty) as string;
                        // Same lookup and the same fallbacks to an empty string as the language
                        // reader, applied to the Country value.
                        if (data != null)
                        {
                            return data;
                        }
                    }
                }
            }

            return string.Empty;
        }
    }
}
