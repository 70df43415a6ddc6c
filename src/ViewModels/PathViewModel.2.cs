/*
 * Works out which central (shared data) folder and which program folder the setup should use, lets
 * the user browse for either, and turns the result into a PlanModel of install locations.
 * EngagingServiceHandler first fills the suggested defaults and the values read from the registry
 * and NetManager.Xml, and EngagingViewModelHandler subscribes to the root view model. When the
 * root view model's install state becomes Waiting, the previous installation's paths and the
 * present packages carrying a local LocationPrg feature are captured. From then on the CentralPath
 * getter classifies the situation into a CalculateCentralPathOptions value and lets
 * CalculateCentralPath pick among user, settings, detected and suggested paths, while InstallPath
 * uses a fixed priority chain. ReadSettings and GetPathsForSettings read and write the same
 * InstallPath and CentralPath keys.
 */
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Extensions;
using Dormerio.Helper;
using Dormerio.Helper.PrettyException;
using Dormerio.Models;
using Dormerio.Models.PreviousDormerio;
using Dormerio.Models.Report;
using Dormerio.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Tools.WindowsInstallerXml.UX;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Xml;

namespace Dormerio.ViewModels
{
    /// <summary>
    /// Implements IServiceUser so the service provider can call its engaging handlers. Until
    /// EngagingServiceHandler has run, the suggested and detected path fields below are null.
    /// </summary>
    public class PathViewModel : PropertyNotifyBase, IServiceUser
    {
        /// <summary>
        /// Request kinds understood by CalculateCentralPath. The CentralPath getter produces every
        /// value here except Installed_LocalStd_HotRetrieval.
        /// </summary>
        public enum CalculateCentralPathOptions
        {
            NotInstalled_IgnorePrevious,
            NotInstalled_Upgrade,
            NotInstalled_DataCopy_WorkgroupOff,
            NotInstalled_DataCopy_WorkgroupOn,
            Installed_LocalStd,
            Installed_LocalStd_HotRetrieval,
            Installed_ParallelStd,
        };

        #region fields

        /// <summary>
        /// Defaults built in EngagingServiceHandler: a local folder on the system drive and a UNC
        /// form that reaches this machine's system drive through its administrative share.
        /// </summary>
        private string suggestedCentralPath;
        private string suggestedCentralPathUnc;

        private string suggestedInstallPath;
        /// <summary>
        /// Both values come from LocalMachine.MeasurePathQuery in EngagingServiceHandler. The first
        /// is the NetManager file's net path, the second the data path from the install root key.
        /// </summary>
        private string netManagerXmlCentralPath;
        private string dataDrivePathRegPath;
        private string packageStdInstallLocation;
        /// <summary>
        /// Set only by WaitingInstallStateEventHandler, and only when a previous installation has
        /// content. The NotInstalled_Upgrade request fails if the central path is still null.
        /// </summary>
        private string previousUpgradeCentralPath = null;
        private string previousUpgradeInstallPath = null;
        /// <summary>
        /// Filled by ReadSettings, and only for an Install launch action. A non-empty settings
        /// central path also locks the central browse command.
        /// </summary>
        private string settingsCentralPath = null;
        private string settingsInstallPath = null;
        /// <summary>
        /// The user's own choices, stored through the property setters.
        /// </summary>
        private string userCentralPath = null;
        private string userInstallPath = null;

        private ICommand centralCommand;
        private ICommand installCommand;

        /// <summary>
        /// Names of present std-like packages whose LocationPrg feature is Local. When the list is
        /// non-empty, CentralPath picks the parallel request and CalcPlanModel switches to
        /// LocationPrg layout.
        /// </summary>
        List<string> presentPackagesFeaturingLocationPrg;
        #endregion

        #region Constructor
        public PathViewModel()
        {
            ILoggingService log = ServiceProvider.ILoggingService;
            this.MultiPassModelSimulatesLocationPrg = false;
            presentPackagesFeaturingLocationPrg = new List<string>();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Feature key checked in package FeatureStates. GetPresentPackagesWithRegionTrait also
        /// skips it when testing whether all other features are local.
        /// </summary>
        public static string LocationPrg => "Amd.LocationPrg";
        /// <summary>
        /// Created lazily on first access and reused. Its can-execute state follows
        /// CentralPathModify.
        /// </summary>
        public ICommand CentralCommand => centralCommand ?? (centralCommand = new RelayCommand(ExecuteCentralCommand, param => CentralPathModify));

        /// <summary>
        /// Recomputed on every read, with no caching, so the answer follows the current root view
        /// model, detection state and captured package list.
        /// </summary>
        public string CentralPath
        {
            get
            {
                RootViewModel rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Null);
                if (rvm == null)
                {
                    // A visible placeholder path is returned instead of throwing when no
                    // RootViewModel is registered.
                    return @"c:\No_RootViewModel";
                }

                // User tries to upgrade previous setup, restricted mode
                if (rvm.SettingsSetup && rvm.UpgradeViewRadio == UpgradeOption.Upgrade)
                {
                    return string.Empty;
                }
                else
                {
                    CalculateCentralPathOptions request;
                    // A product that is not installed is classified by the upgrade radio option.
                    // An installed one is classified by whether a parallel std layout is in use.
                    if (rvm.DetectState == DetectionState.Absent)
                    {
                        switch (rvm.UpgradeViewRadio)
                        {
                            case UpgradeOption.DataCopy:
                                PreviousDormerioViewModel pavm = ServiceProvider.PreviousDormerioViewModel;
                                if (pavm.HasContent)
                                {
                                    if (pavm.IsWorkgroup)
                                    {
                                        request = CalculateCentralPathOptions.NotInstalled_DataCopy_WorkgroupOn;
                                    }
                                    else
                                    {
                                        request = CalculateCentralPathOptions.NotInstalled_DataCopy_WorkgroupOff;
                                    }
                                }
                                else
                                {
                                    // Choosing data copy without any detected previous
                                    // installation is treated as a hard error.
                                    ILoggingService log = ServiceProvider.ILoggingService;
                                    string logMessage = @"Upgrade option has been selected, but no previous dormerio version was available.";
                                    log.Log(LogLevel.Error, logMessage);
                                    throw new System.Exception(logMessage);
                                }
                                break;
                            case UpgradeOption.NewInstallation:
                                request = CalculateCentralPathOptions.NotInstalled_IgnorePrevious;
                                break;
                            case UpgradeOption.Upgrade:
                                request = CalculateCentralPathOptions.NotInstalled_Upgrade;
                                break;
                            default:
                                // A placeholder path is returned for a radio value not handled
                                // above.
                                return @"c:\Unknown_state_detecting_upgrade_option";
                        }
                    }
                    else
                    {
                        MultiPassModel mpm = ServiceProvider.MultiPassModel;
                        // Either signal is enough: the multi-pass model's Prepared status, or at
                        // least one present package carrying a local LocationPrg feature.
                        bool parallelStdState1 = mpm.LastCalculateStatusRegardingParallelStd == CompareLocalstdNetmgrpath.Prepared;
                        bool parallelStdState2 = presentPackagesFeaturingLocationPrg.Any();
                        if (parallelStdState1 || parallelStdState2)
                        {
                            request = CalculateCentralPathOptions.Installed_ParallelStd;
                        }
                        else
                        {
                            request = CalculateCentralPathOptions.Installed_LocalStd;
                        }
                    }
                    return CalculateCentralPath(request);
                }
            }
            // Stores the user's choice. The getter only returns it for requests that reach the
            // user check in CalculateCentralPath, which are IgnorePrevious and the two DataCopy
            // requests.
            set
            {
                if (value != userCentralPath)
                {
                    userCentralPath = value;
                    OnPropertyChanged("CentralPath");
                }
            }
        }

        /// <summary>
        /// Decides whether the central browse command is enabled. A central path supplied by
        /// settings always locks it. Otherwise only Upgrade and SettingsSetup flows look at the
        /// radio option, and there only the Upgrade option locks it.
        /// </summary>
        public bool CentralPathModify
        {
            get
            {
                RootViewModel rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
                if(!string.IsNullOrEmpty(settingsCentralPath))
                {
                    return false;
                }
                else
                {
                    switch (rvm.CurrentSubFlow)
                    {
                        case FlowDescription.Repair:
                        case FlowDescription.Modify:
                        case FlowDescription.Uninstall:
                        case FlowDescription.Layout:
                            return true;
                        case FlowDescription.Upgrade:
                        case FlowDescription.SettingsSetup:
                            switch (rvm.UpgradeViewRadio)
                            {
                                case UpgradeOption.Upgrade :
                                    return false;
                                case UpgradeOption.DataCopy :
                                    return true;
                                case UpgradeOption.NewInstallation:
                                    return true;
                                default :
                                    return true;
                            }
                    }
                    // Flows not listed in the switch also allow modification.
                    return true;
                }
            }
        }

        public ICommand InstallCommand => installCommand ?? (installCommand = new RelayCommand(param => { ExecuteInstallCommand(param); }, param => InstallPathModify));
        /// <summary>
        /// Priority order: the user's choice, then the settings value (only while the product is
        /// absent), then the registry data path, then the suggested default. A missing
        /// RootViewModel counts as not absent.
        /// </summary>
        public string InstallPath
        {
            get
            {
                RootViewModel rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Null);
                bool absent = rvm?.DetectState == DetectionState.Absent;
                if (!string.IsNullOrEmpty(userInstallPath))
                {
                    return userInstallPath;
                }
                else if (absent && !string.IsNullOrEmpty(settingsInstallPath))
                {
                    return settingsInstallPath;
                }
                else if (!string.IsNullOrEmpty(dataDrivePathRegPath))
                {
                    return dataDrivePathRegPath;
                }
                else
                {
                    return suggestedInstallPath;
                }
            }
            set
            {
                if (value != userInstallPath)
                {
                    userInstallPath = value;
                    OnPropertyChanged("InstallPath");
                }
            }
        }

        /// <summary>
        /// Settings setup always allows browsing. Otherwise browsing is allowed only when nothing
        /// is installed and settings gave no install path.
        /// </summary>
        public bool InstallPathModify
        {
            get
            {
                RootViewModel rvm = ServiceProvider.RootViewModel;
                if(rvm.SettingsSetup)
                {
                    return true;
                }
                else
                {
                    bool absent = rvm.DetectState == DetectionState.Absent;
                    bool noInstallPathFromSettings = string.IsNullOrEmpty(settingsInstallPath);
                    return absent && noInstallPathFromSettings;
                }
            }
        }

        /// <summary>
        /// Evaluates the full CentralPath getter each time it is read.
        /// </summary>
        public bool IsCentralUnc => IsNetworkPath(CentralPath);
        /// <summary>
        /// A new PlanModel is built on every read.
        /// </summary>
        public PlanModel PlanModel => CalcPlanModel();
        public bool MultiPassModelSimulatesLocationPrg { get; set; }

        public string PackageStdInstallLocation
        {
            get => packageStdInstallLocation;
            set => packageStdInstallLocation = value;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Removes at most one trailing separator. For example "C:\A\" becomes "C:\A", "C:\A\\"
        /// becomes "C:\A\", and an empty string is returned unchanged.
        /// </summary>
        public static string RemoveLastDirectorySeparatorChar(string path)
        {
            string trimmedPath = path.Trim();
            int len = path.Length;
            if (len > 0)
            {
                string cleanPath = (path[path.Length - 1] == Path.DirectorySeparatorChar) ? path.Substring(0, len - 1) : path;
                return cleanPath;
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        /// Validates the request first, then serves the request-specific sources, then falls back
        /// to the user path, then the settings path, then a suggestion. The UNC suggestion is used
        /// for workgroup data copy, the local one otherwise.
        /// </summary>
        public string CalculateCentralPath(CalculateCentralPathOptions request)
        {
            ILoggingService log = ServiceProvider.ILoggingService;

            // Check
            if (request == CalculateCentralPathOptions.NotInstalled_Upgrade && string.IsNullOrEmpty(previousUpgradeCentralPath))
            {
                string logMessage = @"No path for central path during for upgrade.";
                log.Log(LogLevel.Error, logMessage);
                throw new System.Exception(logMessage);
            }

            // Check
            if (request == CalculateCentralPathOptions.NotInstalled_DataCopy_WorkgroupOn && !string.IsNullOrEmpty(settingsCentralPath))
            {
                // A workgroup data copy with a settings central path needs that path in UNC form.
                // Without a settings path it falls through to suggestedCentralPathUnc further
                // down.
                if(!IsNetworkPath(settingsCentralPath))
                {
                    string logMessage = @"DataCopy from installation with workgroup requires an installation path in unc notation.";
                    log.Log(LogLevel.Error, logMessage);
                    throw new System.Exception(logMessage);
                }
            }

            // used for readout of engine installation volume for outdated estimation
            if (request == CalculateCentralPathOptions.Installed_LocalStd_HotRetrieval)
            {
                // Measures the std package's installation directly rather than using the stored
                // packageStdInstallLocation.
                string packageId = "std";
                string productCode = ServiceProvider.DetectionModel.GetProductCodeOfPackageId(packageId);
                LocalMachine.PartofProductInstallation cpPart = ServiceProvider.LocalMachine.MeasureProductInstallation(productCode, packageId, LocalMachine.DataAccessPreference.HotRetrieval);
                return cpPart.InstallLocation;
            }

            // This request is rare and specific. During InstallationViewModels EngagingServiceHandler, multipassmodel may not be ready. Avoid that with this request.
            if (request == CalculateCentralPathOptions.NotInstalled_Upgrade)
            {
                return previousUpgradeCentralPath;
            }

            if (request == CalculateCentralPathOptions.Installed_ParallelStd)
            {
                // When no NetManager path was found, the UNC suggestion is returned and the
                // installation view model is told to ask the user to uninstall.
                string fromFile = netManagerXmlCentralPath;
                if (string.IsNullOrEmpty(fromFile))
                {
                    ServiceProvider.InstallationViewModel.AskUserToUninstall = true;
                    ServiceProvider.ILoggingService.Log(LogLevel.Standard, @"netManagerXmlCentralPath is null - switch back to "
                                                    + suggestedCentralPathUnc + " (suggestedCentralPathUnc)");
                    return suggestedCentralPathUnc;
                }
                else
                {
                    return fromFile;
                }
            }

            if (request == CalculateCentralPathOptions.Installed_LocalStd)
            {
                // Sources in order: the std package install location, then the NetManager path,
                // then the local suggestion. A whitespace-only value counts as missing here.
                string fromMpc = this.packageStdInstallLocation;
                if(string.IsNullOrWhiteSpace(fromMpc))
                {
                    fromMpc = netManagerXmlCentralPath;
                }
                if(string.IsNullOrWhiteSpace(fromMpc))
                {
                    ServiceProvider.InstallationViewModel.AskUserToUninstall = true;
                    ServiceProvider.ILoggingService.Log(LogLevel.Standard, @"packageStdInstallLocation is null - switch back to "
                                                   + suggestedCentralPath + "(suggestedCentralPath)");
                    return suggestedCentralPath;
                }
                else
                {
                    return fromMpc;
                }
            }

            // Only NotInstalled_IgnorePrevious and the two DataCopy requests reach this point,
            // since every other request has returned or thrown above.
            if (!string.IsNullOrEmpty(userCentralPath))
            {
                return userCentralPath;
            }

            if (!string.IsNullOrEmpty(settingsCentralPath))
            {
                return settingsCentralPath;
            }

            if (request == CalculateCentralPathOptions.NotInstalled_DataCopy_WorkgroupOn)
            {
                return suggestedCentralPathUnc;
            }

            return suggestedCentralPath;
        }

        /// <summary>
        /// Compares only the first min(a.Length, b.Length) characters, ignoring case. For example
        /// "c:\prog" and "C:\Program" match, and an empty string matches anything. A null argument
        /// throws at the Length access.
        /// </summary>
        public static bool SameStringCaselessCommonLength(string a, string b)
        {
            int maxIndex = Math.Min(a.Length, b.Length);
            return string.Compare(a, 0, b, 0, maxIndex, StringComparison.InvariantCultureIgnoreCase) == 0;
        }


        /// <summary>
        /// Tests real access by writing a file under a random name, reading it back and deleting
        /// it. Any exception, a mismatching first line, or a file still present after deletion
        /// gives false.
        /// </summary>
        public static bool CheckCreateReadDeleteInDirectory(string path)
        {
            string filename = Path.Combine(path, Path.GetRandomFileName());
        
            // The account name in the content makes the read-back comparison depend on what this
            // process actually wrote.
            string watermark = WindowsIdentity.GetCurrent().Name + " is checking write access inside the setup.";
            bool access = true;
        
            if (!File.Exists(filename))
            {
                try
                {
                    using (StreamWriter sw = File.CreateText(filename))
                    {
                        sw.WriteLine(watermark);
                    }
                }
                catch
                {
                    access = false;
                }
            }
        
            if (access)
            {
                try
                {
                    using (StreamReader sr = File.OpenText(filename))
                    {
                        string s = sr.ReadLine();
                        if (s != watermark)
                        {
                            access = false;
                        }
                    }
                }
                catch
                {
                    access = false;
                }
            }
        
            // Deletion is attempted even when writing or reading failed, so a partial file is
            // removed where possible.
            try
            {
                File.Delete(filename);
                if(File.Exists((filename)))
                {
                    // file still exists
                    access = false;
                }
            }
            catch
            {
                access = false;
            }
        
            return access;
        }

        /// <summary>
        /// Only drive-letter roots are inspected. "D:\Data" gives "D:\", whose drive type decides
        /// the result, while a UNC root such as "\\server\share" has a backslash at index 1 and
        /// gives false.
        /// </summary>
        public static bool IsVolumeOfPathFixed(string path)
        {
            string rootOfPath = Path.GetPathRoot(path);
            if (rootOfPath[1] == Path.VolumeSeparatorChar)
            {
                DriveInfo di = new DriveInfo(rootOfPath);
                if (di.DriveType == DriveType.Fixed)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// True only for absolute paths that Uri recognises as UNC. For example "\\host\share\x"
        /// gives true, while "C:\x" (an absolute file URI but not UNC) and relative paths give
        /// false.
        /// </summary>
        public static bool IsNetworkPath(string path)
        {
            Uri uri;
            return (Uri.TryCreate(path, UriKind.Absolute, out uri)) && uri.IsUnc;
        }

        /// <summary>
        /// Builds CommonApplicationData\Dormebex\&lt;tag&gt;\&lt;version&gt;\Etc\NetManager.Xml and
        /// returns the text of its /DormerioNetManagerSettings/Path node. It returns an empty
        /// string if the file or node is missing or loading fails. DormerioServices is looked up
        /// only when an argument is null, and that lookup throws if the service is absent.
        /// </summary>
        public static string GetNetManagerXmlPath(string tag = null, string version = null)
        {
            ILoggingService log = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);

            string myTag = tag;
            string myVersion = version;
            if (tag == null || version == null)
            {
                DormerioServices dormerioServices = ServiceProvider.Current.GetService<DormerioServices>(ErrorAction.Exception);
                myTag = tag ?? dormerioServices.Configuration.Tag;
                myVersion = version ?? dormerioServices.Configuration.Version;
            }
            string pathNetManagerXml = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Dormebex",
                    myTag,
                    myVersion,
                    "Etc",
                    "NetManager.Xml");

            string pathNetmgrInXml = string.Empty;

            XmlDocument xdoc = new XmlDocument();
            try
            {
                if(File.Exists(pathNetManagerXml))
                {
                    xdoc.Load(pathNetManagerXml);
                    pathNetmgrInXml = xdoc.SelectSingleNode("/DormerioNetManagerSettings/Path/text()")?.Value ?? string.Empty;
                    log?.Log(LogLevel.Standard, @"In File " + pathNetManagerXml + " the path is " + pathNetmgrInXml);
                }
                else
                {
                    log?.Log(LogLevel.Standard, @"File " + pathNetManagerXml + " does not exist.");
                }
            }
            catch (System.Exception ex)
            {
                // A file that exists but cannot be read or parsed also triggers the uninstall
                // prompt, and the error is only logged.
                ServiceProvider.InstallationViewModel.AskUserToUninstall = true;
                log?.Log(LogLevel.Standard, ex.ToPrettyString(ExceptionOrder.Ascending, 4));
            }

            return pathNetmgrInXml;
        }

        /// <summary>
        /// Collects the names of present packages whose region and features match every flag in
        /// trait. The region is the lower-cased first three letters of the name, so "Std" and
        /// "StdX64" both map to "std". The regions etc, lib, pcc, pea and prg need AlwaysLocal;
        /// std, aow, tex and mod need StdLike.
        /// </summary>
        public static List<string> GetPresentPackagesWithRegionTrait(DetectionModel dm, RegionTraits trait)
        {
            List<string> ret = new List<string>();
            foreach (Package package in dm.DataRef.Present)
            {
                // Names of any other length are skipped without being checked, so the
                // unknown-region exception can only come from 3- or 6-character names.
                if (package.Name.Length == 3 || package.Name.Length == 6)
                {
                    string regionName = package.Name.Substring(0, 3).ToLower();
                    bool fit = true;
                    switch (regionName)
                    {
                        case "etc":
                            if (fit && !trait.HasFlag(RegionTraits.AlwaysLocal))
                            {
                                fit = false;
                            }
                            break;
                        case "lib":
                            if (fit && !trait.HasFlag(RegionTraits.AlwaysLocal))
                            {
                                fit = false;
                            }
                            break;
                        case "pcc":
                            if (fit && !trait.HasFlag(RegionTraits.AlwaysLocal))
                            {
                                fit = false;
                            }
                            break;
                        case "pea":
                            if (fit && !trait.HasFlag(RegionTraits.AlwaysLocal))
                            {
                                fit = false;
                            }
                            break;
                        case "prg":
                            if (fit && !trait.HasFlag(RegionTraits.AlwaysLocal))
                            {
                                fit = false;
                            }
                            break;
                        case "std":
                            if (fit && !trait.HasFlag(RegionTraits.StdLike))
                            {
                                fit = false;
                            }
                            break;
                        case "aow":
                            if (fit && !trait.HasFlag(RegionTraits.StdLike))
                            {
                                fit = false;
                            }
                            break;
                        case "tex":
                            if (fit && !trait.HasFlag(RegionTraits.StdLike))
                            {
                                fit = false;
                            }
                            break;
                        case "mod":
                            if (fit && !trait.HasFlag(RegionTraits.StdLike))
                            {
                                fit = false;
                            }
                            break;
                        default:
                            // regionName is passed as the parameter-name argument of the
                            // exception.
                            throw new ArgumentException("Unknown name for region.", regionName);
                    }
                    // HasFeatures requires every feature except LocationPrg to be Local. A package
                    // with no features passes.
                    if (fit && trait.HasFlag(RegionTraits.HasFeatures))
                    {
                        foreach (string key in package.FeatureStates.Keys)
                        {
                            if (key != PathViewModel.LocationPrg)
                            {
                                if (!(package.FeatureStates[key] == FeatureState.Local))
                                {
                                    fit = false;
                                    break;
                                }
                            }
                        }
                    }
                    // HasLocationPrg requires the LocationPrg feature to be present and Local. For
                    // example, WaitingInstallStateEventHandler asks for StdLike | HasLocationPrg,
                    // so a present "Std" package without that feature is left out.
                    if (fit && trait.HasFlag(RegionTraits.HasLocationPrg))
                    {
                        if(package.FeatureStates.Keys.Contains(PathViewModel.LocationPrg))
                        {
                            if (package.FeatureStates[PathViewModel.LocationPrg] != FeatureState.Local)
                            {
                                fit = false;
                            }
                        }
                        else
                        {
                            fit = false;
                        }
                    }
                    if(fit)
                    {
                        ret.Add(package.Name);
                    }
                }
            }
            return ret;
        }

        #endregion

        /// <summary>
        /// Only an Install launch action reads settings. A missing key leaves the earlier value
        /// untouched, and keys are matched case-sensitively unless the dictionary was built
        /// otherwise.
        /// </summary>
        public void ReadSettings(Dictionary<string,string> content, LaunchAction la)
        {
            if (la == LaunchAction.Install)
            {
                if (content.ContainsKey("InstallPath"))
                {
                    settingsInstallPath = content["InstallPath"];
                }

                if (content.ContainsKey("CentralPath"))
                {
                    settingsCentralPath = content["CentralPath"];
                }
            }
        }

        /// <summary>
        /// Writes lines in the same key=value form that ReadSettings consumes. CentralPath is left
        /// out when the Upgrade option is selected, in which case the central path comes from the
        /// previous installation.
        /// </summary>
        public List<string> GetPathsForSettings()
        {
            List<string> ret = new List<string>();
            ret.Add("InstallPath=" + this.InstallPath);

            RootViewModel rvm = ServiceProvider.RootViewModel;
            if (rvm.UpgradeViewRadio != UpgradeOption.Upgrade)
            {
                ret.Add("CentralPath=" + this.CentralPath);
            }

            return ret;
        }

        /// <summary>
        /// Walks up the path one folder at a time and returns the deepest prefix that exists. For
        /// example, for "C:\A\B\C" with only "C:\A" present, it tries "C:\A\B\C", then "C:\A\B",
        /// then returns "C:\A". If nothing exists, "none" is returned.
        /// </summary>
        private static string GetExistingPath(string path, string none)
        {
            string[] folders = path.Split(Path.DirectorySeparatorChar);
            for (int i = folders.Length; i > 0; i--)
            {
                string subPath = string.Join(Path.DirectorySeparatorChar.ToString(), folders.Take(i).ToArray());
                if (Directory.Exists(subPath))
                {
                    return subPath;
                }
            }
            return none;
        }

        /// <summary>
        /// Runs when installation reaches the Waiting state, after detection, so the previous
        /// installation and the present package list are available. CentralPath relies on both
        /// fields refreshed here.
        /// </summary>
        private void WaitingInstallStateEventHandler()
        {
            PreviousDormerioViewModel pavm = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Exception);
            if (pavm.HasContent)
            {
                previousUpgradeCentralPath = pavm.CentralPath;
                previousUpgradeInstallPath = pavm.ProgramPath;
            }
            DetectionModel dm = ServiceProvider.Current.GetService<DetectionModel>(ErrorAction.Exception);
            presentPackagesFeaturingLocationPrg = GetPresentPackagesWithRegionTrait(dm, RegionTraits.StdLike | RegionTraits.HasLocationPrg);
        }

        private void ChangedRootViewModelEventHandler(object sender, PropertyChangedEventArgs e)
        {
            RootViewModel rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
            // Only the registered RootViewModel's InstallState changes to Waiting trigger the
            // capture. Other properties and senders are ignored.
            if (sender == rvm && e.PropertyName == nameof(rvm.InstallState) && rvm.InstallState == InstallationState.Waiting)
            {
                WaitingInstallStateEventHandler();
            }
        }

        /// <summary>
        /// Opens at the deepest existing folder of the previous value, or at fallback if none
        /// exists. Cancelling returns previous unchanged.
        /// </summary>
        private string DisplayBrowserDialog(string fallback, string previous)
        {
            VistaFolderBrowserDialog fbd = new VistaFolderBrowserDialog();
            fbd.Multiselect = false;
            fbd.AllowNonStoragePlaces = false;
            fbd.SelectedPath = GetExistingPath(previous, fallback);
            bool? result = ServiceProvider.DialogService.ShowDialog(fbd);
            if (result.Value)
            {
                return fbd.SelectedPath;
            }
            else
            {
                return previous;
            }
        }

        /// <summary>
        /// A UNC choice must pass the write/read/delete test. A local choice must be on a fixed
        /// drive and is refused during an UpgradeKeep flow from a workgroup installation.
        /// Cancelling yields the current CentralPath, which then goes through the same checks and
        /// may be stored as the user's value.
        /// </summary>
        private void ExecuteCentralCommand(object param)
        {
            string newPath = DisplayBrowserDialog(Path.GetPathRoot(Environment.SystemDirectory), CentralPath);

            bool unc = IsNetworkPath(newPath);
            if (unc)
            {
                if (!CheckCreateReadDeleteInDirectory(newPath))
                {
                    ServiceProvider.DialogService.ShowMessageBox(Resources.Error_UncCentralPath, "", MessageBoxButton.OK, MessageBoxImage.None);
                }
                else
                {
                    CentralPath = newPath;
                }
            }
            else
            {
                RootViewModel rvm = ServiceProvider.RootViewModel;
                bool ypt = rvm.CurrentSubFlow == FlowDescription.UpgradeKeep && ServiceProvider.PreviousDormerioViewModel.IsWorkgroup;
                bool local = IsVolumeOfPathFixed(newPath);
                if (!local)
                {
                    ServiceProvider.DialogService.ShowMessageBox(Resources.Error_LocalCentralPath, "", MessageBoxButton.OK, MessageBoxImage.None);
                }
                else if (ypt)
                {
                    ServiceProvider.DialogService.ShowMessageBox(Resources.Error_UncRequiredByDataCopyFromWorkgroup, "", MessageBoxButton.OK, MessageBoxImage.None);
                }
                else
                {
                    CentralPath = newPath;
                }
            }
        }

        /// <summary>
        /// The chosen folder is passed through ConvertToNoSubstPath before comparison, and it is
        /// rejected if it equals or lies inside the program folder of any previous installation
        /// found in the registry.
        /// </summary>
        private void ExecuteInstallCommand(Object param)
        {
            string newPath = DisplayBrowserDialog(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), InstallPath);

            string trimmed = Dormerio.Models.Plan.InstallPath.ConvertToNoSubstPath(newPath);

            bool conflict1 = false;
            string conflict2 = string.Empty;

            PreviousDormerioViewModel pavm = ServiceProvider.PreviousDormerioViewModel;
            List<ReadTracesOfAnInstallation> prevInstallationsFromRegistry = pavm.GetTracesOfDetectedPrevious();

            foreach (ReadTracesOfAnInstallation rtoai in prevInstallationsFromRegistry)
            {
                string previousInstallPath = rtoai.GetPathProgramFiles()?.TrimEnd(Path.DirectorySeparatorChar);
                // This is a prefix test on whole folder names. The chosen path conflicts when it
                // equals a previous program folder or lies inside it. The length guard stops a
                // shorter parent folder from matching. Example: "C:\A\B" against a previous "C:\A"
                // conflicts, but "C:\A" against "C:\A\B" and "C:\AB" against "C:\A" do not.
                if (!string.IsNullOrEmpty(previousInstallPath) && trimmed.Length >= previousInstallPath.Length && SameStringCaselessCommonLength(trimmed + Path.DirectorySeparatorChar, previousInstallPath + Path.DirectorySeparatorChar))
                {
                    conflict1 = true;
                    // If several previous installations conflict, the message names the last one
                    // found.
                    conflict2 = rtoai.DisplayName;
                }
            }

            if (conflict1)
            {
                MessageBox.Show(string.Format(Resources.Error_PreviousDormerioPathUsed, conflict2), ServiceProvider.InstallationViewModel.Headline, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                InstallPath = trimmed;
            }
        }

        /// <summary>
        /// Builds the locations per package kind. By default std, aow and mod all go to
        /// CentralPath\Std and the net package goes to CentralPath, while Etc lives under
        /// CommonApplicationData\Dormebex\&lt;tag&gt;\&lt;version&gt;.
        /// </summary>
        private PlanModel CalcPlanModel()
        {
            PlanModel ret = new PlanModel();

            DormerioServices dormerioServices = ServiceProvider.Current.GetService<DormerioServices>(ErrorAction.Exception);
            EngineModel engineModel = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);

            string tag = dormerioServices?.Configuration.Tag ?? "Generic";
            string version = dormerioServices?.Configuration.Version ?? "99";
            ret.PathItsAllNew = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dormebex", tag, version);
            ret.PathEtcMsi = Path.Combine(ret.PathItsAllNew, "Etc");

            ret.PathPrgMsi = InstallPath;
            ret.PathNetMsi = CentralPath;
            ret.PathStdMsi = Path.Combine(CentralPath, "Std");
            ret.PathAowMsi = Path.Combine(CentralPath, "Std");
            ret.PathModMsi = Path.Combine(CentralPath, "Std");

            ret.PathForContentOfNetManagerXml = this.CentralPath;
            // A UNC central path, a present local LocationPrg package or the multi-pass simulation
            // switches to LocationPrg layout. For example, with InstallPath "C:\P" std goes to
            // "C:\P\Std\Std" and the net package to "C:\P", while PathForContentOfNetManagerXml
            // still holds the central path.
            if (IsCentralUnc || presentPackagesFeaturingLocationPrg.Any() || MultiPassModelSimulatesLocationPrg)
            {
                ret.Amd.Add("LocationPrg");
                ret.PathStdMsi = Path.Combine(this.InstallPath, @"Std\Std");
                ret.PathAowMsi = Path.Combine(this.InstallPath, @"Aow\Std");
                ret.PathModMsi = Path.Combine(this.InstallPath, @"Mod\Std");
                ret.PathNetMsi = this.InstallPath;
            }

            return ret;
        }


        // interface
        void IServiceUser.EngagingServiceHandler(ServiceProvider sp)
        {
            // Missing configuration falls back to "Generic" and "99", which keeps the Int32.Parse
            // below working.
            string tag = ServiceProvider.DormerioServices?.Configuration.Tag ?? "Generic";
            string version = ServiceProvider.DormerioServices?.Configuration.Version ?? "99";
            string reg = ServiceProvider.DormerioServices?.Configuration.Reg ?? "Generic";

            // Three paths default/specialfolder, UNC ready to go for Workgroup and CustomDir for the last user selected directory.
            suggestedCentralPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Data", "Dormerio", tag + " " + version);

            char sl = System.IO.Path.DirectorySeparatorChar;
            string localhost = System.Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "Host";
            string volumeSystem = "C$";
            if (!string.IsNullOrEmpty(Path.GetPathRoot(Environment.SystemDirectory)))
            {
                volumeSystem = Path.GetPathRoot(Environment.SystemDirectory)[0].ToString() + "$";
            }
            // For example, with COMPUTERNAME "HOST1", the system on drive C, tag "T" and version
            // "5", this gives "\\HOST1\C$\Data\T 5", while the local suggestion above is
            // "C:\Data\Dormerio\T 5".
            suggestedCentralPathUnc = string.Format("{0}{1}{2}{3}{4}{5}Data{6}{7} {8}", sl, sl, localhost, sl, volumeSystem, sl, sl, tag, version);

            // ProgramW6432 is preferred. When it is unset, the fallback is the system drive root
            // plus "Program Files".
            suggestedInstallPath = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Path.GetPathRoot(Environment.SystemDirectory) + "Program Files", "Dormerio", tag + " " + version);

            LocalMachine localMachine = ServiceProvider.LocalMachine;
            // The version must be an integer string here, or Int32.Parse throws.
            LocalMachine.PathInformation pi = localMachine.MeasurePathQuery(tag, reg, Int32.Parse(version));
            dataDrivePathRegPath = pi.PathDataFromInstallRootKey;
            netManagerXmlCentralPath = pi.PathNetFromNetManagerFile;
        }
        /// <summary>
        /// Subscribing here is what lets the Waiting-state capture in
        /// WaitingInstallStateEventHandler run. Without it, previous paths and LocationPrg packages
        /// are never filled in.
        /// </summary>
        void IServiceUser.EngagingViewModelHandler(ServiceProvider sp)
        {
            RootViewModel rvm = ServiceProvider.RootViewModel;
            rvm.PropertyChanged += new PropertyChangedEventHandler(ChangedRootViewModelEventHandler);
        }
        void IServiceUser.ClosingServiceHandler()
        {

        }
    }
}
