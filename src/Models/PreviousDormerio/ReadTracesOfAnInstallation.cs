using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Dormerio.Contracts;
using Dormerio.Services.PreviousDormerio;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace Dormerio.Models.PreviousDormerio
{
    /// <summary>
    /// The class reads all relevant information from a given list.
    /// This information comes from Unistall Registry of the installation and from the installation itself.
    /// </summary>
    [Serializable()]
    public class ReadTracesOfAnInstallation : ISerializable
    {
        /// <summary>
        /// Keys read from this dictionary are the ReadUpgradeH constants plus the literal keys used
        /// in NewPreviousAllpanForItsAllNew; a missing key there throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, string> data;
        private XElement dormerioNetManagerSettings;
        private string netId;
        private string displayName;
        private int mainRelease;
        private string defaultCountry;
        private string defaultLanguage;
        private List<string> additionalCountry;
        private List<string> additionalLanguage;
        /// <summary>
        /// Tri-state: 0 means not read yet, 1 means found, and a negative value means checked and
        /// absent, so the lazy getters only query once.
        /// </summary>
        private int isInstalled;
        /// <summary>
        /// Same tri-state as isInstalled: 0 unread, 1 workgroup, -1 checked and not workgroup.
        /// </summary>
        private int isWorkgroup;
        private Dictionary<string, string> itsAllNewPrevious;
        private string pathCommonProgramData;
        private string pathNet;
        private string pathProgramFiles;

        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="data">Dictionary from Unistall Registry of the installation</param>
        /// <param name="readAll">Go directly into the installation and read all relevant information</param>
        [SuppressMessage("Local Functions", "S2325:Local functions or sealed/private non-static methods should be static when possible", Justification = "Don't touch")]
        public ReadTracesOfAnInstallation(Dictionary<string, string> data, bool readAll = true)
        {
            // Resets every cache to its "not read yet" value, 0 or null, which the lazy getters
            // test before reading.
            Initialize();

            this.data = data;
            // Version is needed both for MainRelease and for the CommonProgramData path, so its
            // absence is rejected before either is used.
            if (!this.data.ContainsKey(ReadUpgradeH.Version))
            {
                throw new InvalidDataException("Data contains no " + ReadUpgradeH.Version);
            }

            // GetPathCPD runs here before readAll is checked, so pathCommonProgramData is always
            // filled by this constructor.
            string dormerioNetManagerSettingsFile = Path.Combine(this.GetPathCPD(), "Etc", "NetManager.xml");
            // From release 2022 on, net-manager state and net path come from this XML file; older
            // releases keep them in the registry under InstallTrace and InstallRoot.
            if (MainRelease >= 2022 && File.Exists(dormerioNetManagerSettingsFile))
            {
                using (StreamReader streamReader = new StreamReader(dormerioNetManagerSettingsFile))
                {
                    string xmlsource = streamReader.ReadToEnd();
                    // A malformed file throws out of the constructor, because nothing here catches
                    // the parse error.
                    var doc = XDocument.Parse(xmlsource);
                    // Stays null when the root element has another name, and the 2022+ getters
                    // then report no workgroup and a null net path.
                    this.dormerioNetManagerSettings = doc.Element("DormerioNetManagerSettings");
                }
            }
            else
            {
                this.dormerioNetManagerSettings = null;
            }

            if (readAll)
            {
                // GetDisplayName runs before the install check, so a missing GuiText key throws
                // even for an install that is gone.
                this.GetDisplayName();
                // The remaining reads only happen when the registry key still exists; otherwise
                // those fields stay null or 0 and are not serialized.
                if (this.GetIsInstalled())
                {
                    this.GetPathCPD();
                    this.GetPathProgramFiles();
                    this.GetPathNet();
                    this.GetCountryLanguage();
                    this.GetNonDefaultCountries();
                    this.GetNonDefaultLanguages();
                    this.GetIsNetmanager();
                    this.GetNetId();
                    // Runs last because it reads the net-manager state and the three paths, which
                    // the getters cache on first use.
                    this.NewPreviousAllpanForItsAllNew();
                }
            }
        }

        /// <summary>
        /// Constructor for serialization
        /// </summary>
        /// <param name="info">Information to be serialized</param>
        /// <param name="context">Context of the information to be serialized</param>
        public ReadTracesOfAnInstallation(SerializationInfo info, StreamingContext context)
        {
            // GetObjectData writes an int, and GetInt16 converts it back; values outside the Int16
            // range would make this throw.
            this.isInstalled = info.GetInt16("isInstalled");
            this.displayName = info.GetString("displayName");
            // Mirrors GetObjectData, which only writes the remaining fields when the install was
            // found, so reading them in any other case would throw.
            if (this.isInstalled > 0)
            {
                this.additionalCountry = (List<string>)info.GetValue("additionalCountry", typeof(List<string>));
                this.additionalLanguage = (List<string>)info.GetValue("additionalLanguage", typeof(List<string>));
                this.defaultCountry = info.GetString("defaultCountry");
                this.defaultLanguage = info.GetString("defaultLanguage");
                this.isWorkgroup = info.GetInt32("isWorkgroup");
                this.itsAllNewPrevious =
                    (Dictionary<string, string>)info.GetValue("itsAllNewPrevious", typeof(Dictionary<string, string>));
                this.mainRelease = info.GetInt32("mainRelease");
                this.netId = info.GetString("netId");
                this.pathCommonProgramData = info.GetString("pathCommonProgramData");
                this.pathNet = info.GetString("pathNet");
                this.pathProgramFiles = info.GetString("pathProgramFiles");
            }
        }

        /// <summary>
        /// DisplayName of the installation
        /// </summary>
        public string DisplayName => this.displayName;

        /// <summary>
        /// Main release of the installation
        /// </summary>
        public int MainRelease
        {
            get
            {
                // Parsed lazily because the constructor reads it before readAll and the
                // deserialized object has no data dictionary. When the text is not a number,
                // TryParse leaves 0, so every call parses again and the pre-2022 branches are
                // taken.
                if (this.mainRelease == 0 && this.data != null &&
                    this.data.ContainsKey(ReadUpgradeH.Version))
                {
                    _ = int.TryParse(this.data[ReadUpgradeH.Version], out this.mainRelease);
                }

                return this.mainRelease;
            }
        }

        /// <summary>
        /// Default country and language of the installation
        /// </summary>
        public string[] CountryLanguage =>
            new string[] { this.defaultCountry, this.defaultLanguage };

        /// <summary>
        /// NetId of the installation
        /// </summary>
        public string NetId => this.netId;

        /// <summary>
        /// List of all available country-settings of the installation
        /// </summary>
        public List<string> AdditionalCountries => this.additionalCountry;

        /// <summary>
        /// List of all available language-settings of the installation
        /// </summary>
        public List<string> AdditionalLanguage => this.additionalLanguage;

        /// <summary>
        /// Returns true, if installation is installed
        /// </summary>
        public bool IsInstalled => this.isInstalled > 0;

        /// <summary>
        /// Returns true, if installationn is at workgroup network
        /// </summary>
        public bool IsWorkgroup => this.isWorkgroup > 0;

        /// <summary>
        /// Readed values of the installation.
        /// Keys are compatible with the "old" upgrade dictionary
        /// </summary>
        public Dictionary<string, string> ItsAllNewPrevious => this.itsAllNewPrevious;

        /// <summary>
        /// Complete Path of the CommonProgramData of the installation
        /// </summary>
        public string PathCommonProgramData => this.pathCommonProgramData;

        /// <summary>
        /// Complete Path of the Netdirectory of the installation
        /// </summary>
        public string PathNet => this.pathNet;

        /// <summary>
        /// Complete Path of the DatDirectory of the installation
        /// </summary>
        public string PathProgramFiles => this.pathProgramFiles;

        /// <summary>
        /// Component for getting all country-settings of an installation
        /// </summary>
        /// <param name="path">Path of an installation</param>
        /// <returns>List of all available country-settings of an installation</returns>
        public static List<string> GetEtcCountriesFromDirectory(string path)
        {
            var commonDir = new DirectoryInfo(path);
            if (commonDir.Exists)
            {
                // The pattern "Etc*" also matches the plain Etc folder, and the length and prefix
                // test below keeps only names like "Etc.DEU", which are 7 characters long.
                var countryDirectories = commonDir.GetDirectories("Etc*");
                var returnValue = new List<string>();
                foreach (var countryDirectorie in countryDirectories)
                {
                    if (countryDirectorie.Name.Length == 7 && countryDirectorie.Name.StartsWith("Etc."))
                    { // Etc.DEU
                        returnValue.Add(countryDirectorie.Name.Substring(4)); // without Etc. => DEU
                    }
                }

                return returnValue;
            }

            return new List<string>();
        }

        /// <summary>
        /// Component for getting all language-settings of an installation
        /// </summary>
        /// <param name="path">Path of an installation</param>
        /// <returns>List of all language-settings of an installation</returns>
        public static List<string> GetEtcLanguagesFromDirectory(string path)
        {
            var commonDir = new DirectoryInfo(Path.Combine(path, "Etc"));
            if (commonDir.Exists)
            {
                // The '?' wildcard can also match shorter names on Windows, so the length test
                // below keeps only names that have exactly three characters in that position.
                var TXCfiles = commonDir.GetFiles("l_???_01.txc");
                var returnValue = new List<string>();
                foreach (FileInfo file in TXCfiles)
                {
                    if (file.Name.Length.Equals(12))
                    { // l_XXX_01.txc
                        returnValue.Add(file.Name.Substring(2, 3)); // XXX
                    }
                }
                return returnValue;
            }

            return new List<string>();
        }

        /// <summary>
        /// Component for getting all default country- and language-setting of an installation
        /// </summary>
        /// <returns>Default country and language of an installation</returns>
        public string[] GetCountryLanguage()
        {
            // Both are set together, so either one being null means neither has been read yet.
            if (this.defaultCountry == null && this.defaultLanguage == null)
            {
                var buildCode = this.data[ReadUpgradeH.RegKey];
                var regKey = buildCode + @"\Settings";
                using (RegistryKey start = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey regKetSettings = start.OpenSubKey(regKey))
                    {
                        if (regKetSettings != null)
                        {
                            // A value stored as a non-string registry type gives null through
                            // "as", and null is kept rather than replaced by an empty string.
                            var country = regKetSettings.GetValue("Country", string.Empty) as string;
                            var language = regKetSettings.GetValue("Language", string.Empty) as string;
                            this.defaultCountry = country?.ToUpperInvariant();
                            this.defaultLanguage = language?.ToUpperInvariant();
                        }
                        else
                        {
                            // Empty strings mark "checked, no Settings key" so that the registry
                            // is not queried again.
                            this.defaultCountry = string.Empty;
                            this.defaultLanguage = string.Empty;
                        }
                    }
                }
            }

            return new string[] { this.defaultCountry, this.defaultLanguage };
        }

        public string GetDisplayName()
        {
            if (this.displayName == null)
            {
                if (this.data.ContainsKey(ReadUpgradeH.GuiText))
                {
                    this.displayName = this.data[ReadUpgradeH.GuiText];
                }
                else
                {
                    throw new Exception("insufficient data.");
                }
            }
            return this.displayName;
        }

        /// <summary>
        /// Component for getting the netid of an installation
        /// </summary>
        /// <returns>NetId of an installation</returns>
        public string GetNetId()
        {
            if (this.netId == null)
            {
                string tmpPath = this.GetPathNet();
                if (tmpPath != null)
                {
                    string netIdPath = Path.Combine(tmpPath, "Net", "Net.Id");
                    try
                    {
                        // A missing file gives an empty id. The text is stored exactly as read,
                        // including any trailing newline.
                        this.netId = File.Exists(netIdPath) ? File.ReadAllText(netIdPath, System.Text.Encoding.ASCII) : string.Empty;
                    }
                    catch
                    {
                        ILoggingService loggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);
                        loggingService?.Log(LogLevel.Debug, $"Failed reading {netIdPath} for NetId.", "#L#");
                        this.netId = string.Empty;
                    }
                }
                else
                {
                    this.netId = string.Empty;
                }
            }
            return this.netId;
        }

        /// <summary>
        /// Component for getting all country-settings of an installation except the default one
        /// </summary>
        /// <returns>List of all available country-settings of an installation except the default one</returns>
        public List<string> GetNonDefaultCountries()
        {
            if (this.additionalCountry == null)
            {
                this.additionalCountry = GetEtcCountriesFromDirectory(this.GetPathCPD());
            }

            return this.additionalCountry;
        }

        /// <summary>
        /// Component for getting all available language-settings of an installation except the default one
        /// </summary>
        /// <returns>List of all available language-settings of an installation except the default one</returns>
        public List<string> GetNonDefaultLanguages()
        {
            if (this.additionalLanguage == null)
            {
                List<string> list = GetEtcLanguagesFromDirectory(this.GetPathCPD());
                string[] defaultValues = this.GetCountryLanguage();
                this.additionalLanguage = new List<string>();
                foreach (string oneLanguage in list)
                {
                    // Only languages are filtered against the default; GetNonDefaultCountries
                    // keeps the default country in its list.
                    if (string.Compare(oneLanguage, defaultValues[1], StringComparison.InvariantCultureIgnoreCase) != 0)
                    {
                        this.additionalLanguage.Add(oneLanguage);
                    }
                }
            }

            return this.additionalLanguage;
        }

        /// <summary>
        /// Component for getting the isInstalled-state (exist these installation) of an installation
        /// </summary>
        /// <returns>Returns true when installation exist</returns>
        public bool GetIsInstalled()
        {
            // A missing key leaves 0, so the registry is checked again on every call until the
            // install appears.
            if (this.isInstalled == 0)
            {
                var regKey = this.data[ReadUpgradeH.RegKey];
                using (RegistryKey start = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey regKetSettings = start.OpenSubKey(regKey))
                    {
                        if (regKetSettings != null)
                        {
                            this.isInstalled = 1;
                        }
                    }
                }
            }

            return this.isInstalled > 0;
        }

        /// <summary>
        /// Component for getting the isWorkgroup-state of an installation
        /// </summary>
        /// <returns>Returns true, when the installation is in Workgroup</returns>
        public bool GetIsNetmanager()
        {
            if (this.isWorkgroup == 0)
            {
                // Before 2022 the state is the string value NETMANAGER under the InstallTrace
                // subkey, and it counts only when it is "on" in any case.
                if (this.MainRelease < 2022)
                {
                    var buildCode = this.data[ReadUpgradeH.RegKey];
                    string netManager = string.Empty;
                    using (RegistryKey start = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey regKetSettings = start.OpenSubKey(Path.Combine(buildCode, "InstallTrace")))
                        {
                            if (regKetSettings != null)
                            {
                                string netmanagerStr = "NETMANAGER";
                                string[] valueNames = regKetSettings.GetValueNames();
                                // Checking the name and the value kind first means a missing value
                                // or one of another type is read as off, and the lookup never
                                // throws.
                                if (Array.Exists(valueNames, v => v == netmanagerStr))
                                {
                                    if (regKetSettings.GetValueKind(netmanagerStr) == RegistryValueKind.String)
                                    {
                                        netManager = regKetSettings.GetValue(netmanagerStr) as string;
                                    }
                                }
                            }
                        }
                    }

                    this.isWorkgroup = string.Compare(netManager, "on", StringComparison.InvariantCultureIgnoreCase) == 0 ? 1 : -1;
                }
                else
                {
                    // A missing settings file or a missing Active element counts as not workgroup.
                    this.isWorkgroup = this.dormerioNetManagerSettings?.Element("Active")?.Value == "1" ? 1 : -1;
                }
            }

            return this.isWorkgroup > 0;
        }

        /// <summary>
        /// component for reading values of the installation
        /// </summary>
        /// <returns>the values of the installation in differen format</returns>
        public Dictionary<string, string> NewPreviousAllpanForItsAllNew()
        {
            if (this.itsAllNewPrevious == null)
            {
                // The "Upgrade" and "DisplayText" values use the raw Main_Release text, not the
                // parsed MainRelease.
                var returnValue = new Dictionary<string, string>
                {
                    { "Regkey", this.data["Regkey"] },
                    { "Upgrade", this.data["Main_Release"] },
                    { "DormerioLink", this.data["DormerioLink"] },
                    { "AllmenuLink", this.data["AllmenuLink"] },
                    { "BridgeLink", this.data["BridgeLink"] },
                    { "StartMenu", this.data["StartMenu"] },
                    { "InstallShield", this.data["Type"] },
                    { "DisplayText", this.data["Build_Name"] + " " + this.data["Main_Release"] },
                    { "NetManager", this.GetIsNetmanager() ? "YES" : "NO" },
                    { "CommonProgramData", this.GetPathCPD() },
                    { "NetPath", this.GetPathNet() },
                    { "DatPath", this.GetPathProgramFiles() }
                };
                this.itsAllNewPrevious = returnValue;
            }

            return this.itsAllNewPrevious;
        }

        /// <summary>
        /// Component for getting complete Path of the CommonProgramData of an installation
        /// </summary>
        /// <returns>Complete Path of the CommonProgramData of an installation</returns>
        public string GetPathCPD()
        {
            if (this.pathCommonProgramData == null)
            {
                this.pathCommonProgramData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Dormebex",
                    this.data[ReadUpgradeH.BuildTag],
                    this.data[ReadUpgradeH.Version]);
            }

            return this.pathCommonProgramData;
        }

        /// <summary>
        /// Component for getting complete Path of the NetDirectory of an installation
        /// </summary>
        /// <returns>Complete Path of the NetDirectory of an installation</returns>
        public string GetPathNet()
        {
            if (this.pathNet == null)
            {
                if (this.MainRelease < 2022)
                {
                    // When the key is missing, pathNet stays null, so GetNetId returns an empty id
                    // and the registry is read again on the next call.
                    var regKey = this.data[ReadUpgradeH.RegKey] + @"\InstallRoot";
                    using (RegistryKey start = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey regKetSettings = start.OpenSubKey(regKey))
                        {
                            if (regKetSettings != null)
                            {
                                var netDrive = regKetSettings.GetValue("NetDrive", string.Empty) as string;
                                var netPath = regKetSettings.GetValue("NetPath", string.Empty) as string;
                                // Drive and path are joined as plain strings, so "N:" and
                                // "\Dormerio" give "N:\Dormerio"; a missing separator is not added.
                                this.pathNet = netDrive + netPath;
                            }
                        }
                    }
                }
                else
                {
                    // Null when the settings file, or its Path element, is absent.
                    this.pathNet = this.dormerioNetManagerSettings?.Element("Path")?.Value;
                }
            }

            return this.pathNet;
        }

        /// <summary>
        /// Component for getting complete path of the DatDirectory of an installation
        /// </summary>
        /// <returns>complete path of the DatDirectory of an installation</returns>
        public string GetPathProgramFiles()
        {
            if (this.pathProgramFiles == null)
            {
                var regKey = this.data[ReadUpgradeH.RegKey] + @"\InstallRoot";
                using (RegistryKey start = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey regKetSettings = start.OpenSubKey(regKey))
                    {
                        if (regKetSettings != null)
                        {
                            var dataDrive = regKetSettings.GetValue("DataDrive", string.Empty) as string;
                            var dataPath = regKetSettings.GetValue("DataPath", string.Empty) as string;
                            // Stays null when InstallRoot is missing, and is then re-queried on
                            // every call.
                            this.pathProgramFiles = dataDrive + dataPath;
                        }
                    }
                }
            }

            return this.pathProgramFiles;
        }

        /// <summary>
        /// Serializer to store readed logfiel-details in installer
        /// </summary>
        /// <param name="info">Information to be serialized</param>
        /// <param name="context">Context of the information to be serialized</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("isInstalled", this.isInstalled);
            info.AddValue("displayName", this.displayName);
            // Uninstalled entries store only the state and the name; the deserializing constructor
            // checks the same condition before reading the rest.
            if (this.isInstalled > 0)
            {
                info.AddValue("additionalCountry", this.additionalCountry);
                info.AddValue("additionalLanguage", this.additionalLanguage);
                info.AddValue("defaultCountry", this.defaultCountry);
                info.AddValue("defaultLanguage", this.defaultLanguage);
                info.AddValue("isWorkgroup", this.isWorkgroup);
                info.AddValue("itsAllNewPrevious", this.itsAllNewPrevious);
                // This is the cached field, which is still 0 if MainRelease was never read, for
                // example when readAll was false.
                info.AddValue("mainRelease", this.mainRelease);
                info.AddValue("netId", this.netId);
                info.AddValue("pathCommonProgramData", this.pathCommonProgramData);
                info.AddValue("pathNet", this.pathNet);
                info.AddValue("pathProgramFiles", this.pathProgramFiles);
            }
        }

        private void Initialize()
        {
            this.isInstalled = 0;
            this.additionalCountry = null;
            this.additionalLanguage = null;
            this.defaultCountry = null;
            this.defaultLanguage = null;
            this.displayName = null;
            this.isWorkgroup = 0;
            this.itsAllNewPrevious = null;
            this.mainRelease = 0;
            this.netId = null;
            this.pathCommonProgramData = null;
            this.pathNet = null;
            this.pathProgramFiles = null;
        }
    }
}
