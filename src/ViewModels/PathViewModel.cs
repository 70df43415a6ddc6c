/*
 * Proposes, validates and stores the program folder and the central data folder for the setup,
 * then turns both into the PlanModel that the installation uses. At service engagement it fills
 * the suggested defaults, plus the registry and NetManager-file values from LocalMachine, and
 * subscribes to the RootViewModel. When the root's InstallState becomes Waiting, it captures the
 * previous installation's paths and the present std-like packages that carry the LocationPrg
 * feature. InstallPath and CentralPath each resolve through a priority chain. For CentralPath, the
 * detection state and upgrade radio are turned into a CalculateCentralPathOptions request for
 * CalculateCentralPath. The browse commands check the folder that was picked before storing it,
 * and CalcPlanModel switches to a layout under the program folder when the central data must live
 * beside the programs.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Helper;
using Ookii.Dialogs.Wpf;
using Dormerio.Helper.PrettyException;
using Dormerio.Models;
using Dormerio.Models.PreviousDormerio;
using Dormerio.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Tools.WindowsInstallerXml.UX;

namespace Dormerio.ViewModels
{
    public class PathViewModel : PropertyNotifyBase, IServiceUser
    {
        #region ========== members ==========

        /// <summary>
        /// Local default for the central folder, under the system drive root; built in
        /// EngagingServiceHandler and used as the last fallback for most requests.
        /// </summary>
        string? suggestedCentralPath;
        /// <summary>
        /// Same default folder addressed through the system drive's administrative share; returned
        /// for workgroup data copy and as the parallel-std fallback.
        /// </summary>
        string? suggestedCentralPathUnc;

        // one per package
        string? suggestedInstallPath;
        /// <summary>
        /// Central path read from the NetManager file by MeasurePathQuery; used by
        /// Installed_ParallelStd, as the Installed_LocalStd fallback, and for relocation detection
        /// in CalcPlanModel.
        /// </summary>
        string? netManagerXmlCentralPath;
        /// <summary>
        /// Data path from the install root registry key; third choice in the InstallPath chain,
        /// after the user and settings values.
        /// </summary>
        string? dataDrivePathRegPath;
        /// <summary>
        /// Set only through PackageStdInstallLocation; first choice for Installed_LocalStd and half
        /// of the relocation test in CalcPlanModel.
        /// </summary>
        string? packageStdInstallLocation;

        // one per user, maybe not valid
        string? previousUpgradeCentralPath;
        string? previousUpgradeInstallPath;

        // one per user, maybe not valid
        string? settingsCentralPath;
        /// <summary>
        /// Filled by ReadSettings for LaunchAction.Install only; a non-empty settingsCentralPath
        /// locks the central browse button in every flow.
        /// </summary>
        string? settingsInstallPath;

        // one per user, possibly modified manually
        string? userCentralPath;
        /// <summary>
        /// Written by the property setters; userInstallPath wins over everything, but
        /// userCentralPath is only consulted for the not-installed requests that pass the early
        /// returns in CalculateCentralPath.
        /// </summary>
        string? userInstallPath;

        /// <summary>
        /// Commands are created on first read, so every binding gets the same instance.
        /// </summary>
        ICommand? centralCommand;
        ICommand? installCommand;

        /// <summary>
        /// Normalized names of present std-like packages whose LocationPrg feature is Local. It is
        /// refreshed on the Waiting state, and any entry selects Installed_ParallelStd and the
        /// LocationPrg plan layout.
        /// </summary>
        List<string> presentPackagesFeaturingLocationPrg;

        #endregion

        /// <summary>
        /// Starts every override field empty, so both path chains begin at the suggestions until
        /// settings, user input or detection fill them; the logging service is fetched and
        /// discarded.
        /// </summary>
        public PathViewModel()
        {
            _ = ServiceProvider.ILoggingService;
            MultiPassModelSimulatesLocationPrg = false;
            presentPackagesFeaturingLocationPrg = new List<string>();
            previousUpgradeCentralPath = null;
            previousUpgradeInstallPath = null;
            settingsCentralPath = null;
            settingsInstallPath = null;
            userCentralPath = null;
            userInstallPath = null;
            packageStdInstallLocation = null;
        }

        #region ========== properties ==========

        /// <summary>
        /// Key of the LocationPrg feature in Package.FeatureStates and in measured local feature
        /// lists.
        /// </summary>
        public static string LocationPrg { get { return "Amd.LocationPrg"; } }

        public ICommand CentralCommand
        {
            get
            {
                if (centralCommand == null)
                {
                    // CanExecute is tied to CentralPathModify, so the browse button follows the
                    // same lock rules as the path.
                    centralCommand = new RelayCommand(ExecuteCentralCommand, param => CentralPathModify);
                }
                return centralCommand;
            }
        }

        public string? CentralPath
        {
            get
            {
                // Without a registered RootViewModel, a marker path is returned instead of
                // throwing, so bindings still receive a value.
                RootViewModel? rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Null);
                if (rvm == null)
                {
                    return @"c:\No_RootViewModel";
                }
                // A settings setup that keeps the upgrade shows no central path;
                // GetPathsForSettings likewise omits CentralPath for the Upgrade radio.
                if (rvm.SettingsSetup && rvm.UpgradeViewRadio == UpgradeOption.Upgrade)
                {
                    return string.Empty;
                }
                CalculateCentralPathOptions request;
                // Absent means nothing of this version is installed, so the user's upgrade choice
                // decides the request; otherwise the request depends only on what is installed.
                if (rvm.DetectState == DetectionState.Absent)
                {
                    switch (rvm.UpgradeViewRadio)
                    {
                        case UpgradeOption.DataCopy:
                            PreviousDormerioViewModel pavm = ServiceProvider.PreviousDormerioViewModel;
                            // DataCopy needs detected content from a previous installation;
                            // without it, the getter logs and throws instead of inventing a path.
                            if (!pavm.HasContent)
                            {
                                ILoggingService ls = ServiceProvider.ILoggingService;
                                string msg = "Upgrade option has been selected, but no previous dormerio version was available.";
                                ls.Log(LogLevel.Error, msg, "#L#");
                                throw new Exception(msg);
                            }
                            // The workgroup flag of the previous installation decides whether the
                            // fallback is the UNC suggestion and whether a settings path must be
                            // UNC.
                            request = pavm.IsWorkgroup ? CalculateCentralPathOptions.NotInstalled_DataCopy_WorkgroupOn : CalculateCentralPathOptions.NotInstalled_DataCopy_WorkgroupOff;
                            break;
                        case UpgradeOption.NewInstallation:
                            request = CalculateCentralPathOptions.NotInstalled_IgnorePrevious;
                            break;
                        case UpgradeOption.Upgrade:
                            request = CalculateCentralPathOptions.NotInstalled_Upgrade;
                            break;
                        default:
                            // An upgrade radio value outside the three handled cases yields a
                            // marker path rather than an exception.
                            return @"c:\Unknown_state_detecting_upgrade_option";
                    }
                }
                else
                {
                    MultiPassModel mpm = ServiceProvider.MultiPassModel;
                    // The parallel layout is chosen when any present std-like package has
                    // LocationPrg local, or when the multipass model reports Prepared for the
                    // parallel-std comparison.
                    if (presentPackagesFeaturingLocationPrg.Any() || mpm.LastCalculateStatusRegardingParallelStd == CompareLocalstdNetmgrpath.Prepared)
                    {
                        request = CalculateCentralPathOptions.Installed_ParallelStd;
                    }
                    else
                    {
                        request = CalculateCentralPathOptions.Installed_LocalStd;
                    }
                }
                // Example: Absent with NewInstallation gives NotInstalled_IgnorePrevious, which
                // falls through to the user path, then the settings path, then
                // suggestedCentralPath.
                return CalculateCentralPath(request);
            }
            set
            {
                // The setter only records the choice; for installed or upgrade requests the getter
                // returns before userCentralPath is read, so the stored value is not shown there.
                if (value != userCentralPath)
                {
                    userCentralPath = value;
                    OnPropertyChanged("CentralPath");
                }
            }
        }

        public bool CentralPathModify
        {
            get
            {
                RootViewModel rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception)!;
                // A central path from a settings file must stay as written, so it locks editing
                // before the flow is even looked at.
                if (!string.IsNullOrEmpty(settingsCentralPath))
                {
                    return false; // programmatically written --skipmodify must be possible -->always deny modifying the individual path
                }
                // Repair, Modify, Uninstall and Layout allow editing. Upgrade and SettingsSetup
                // lock it only for the Upgrade radio, where the previous installation supplies the
                // path. Any other flow falls to the final true.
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
                        case UpgradeOption.Upgrade:
                            return false;

                        case UpgradeOption.DataCopy:
                        case UpgradeOption.NewInstallation:
                            return true;

                        default:
                            return true; // even if the detection did not work out
                    }
                }
                return true; // current flow unknown
            }
        }

        public ICommand InstallCommand
        {
            get
            {
                if (installCommand == null)
                {
                    // CanExecute is tied to InstallPathModify, so the browse button follows the
                    // same lock rules as the path.
                    installCommand = new RelayCommand(param => ExecuteInstallCommand(param), param => InstallPathModify);
                }
                return installCommand;
            }
        }

        public string? InstallPath
        {
            get
            {
                RootViewModel? rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Null);
                // True only when a RootViewModel exists and reports Absent; a missing
                // RootViewModel is treated like an installed product.
                bool isInstallNotModify = rvm?.DetectState == DetectionState.Absent;
                // Priority: the user choice, then the settings path (fresh install only), then the
                // registry data path, then the pcc or pea location (installed only), then the
                // suggestion.
                if (!string.IsNullOrEmpty(userInstallPath))
                {
                    return userInstallPath;
                }
                if (isInstallNotModify && !string.IsNullOrEmpty(settingsInstallPath))
                {
                    return settingsInstallPath;
                }
                if (!string.IsNullOrEmpty(dataDrivePathRegPath))
                {
                    return dataDrivePathRegPath;
                }
                // In case it is not a "fresh installation", try to read the InstallLocation of pcc or pea
                // Just because it is available and the result is sane.
                if (!isInstallNotModify)
                {
                    // pcc is tried before pea. GetDirectoryName drops the last segment, so
                    // C:\P\S\Pcc gives C:\P\S, while C:\P\S\Pcc\ only loses its trailing
                    // separator.
                    string? pccProduct = ServiceProvider.DetectionModel.GetProductCodeOfPackageId("pcc");
                    if (!string.IsNullOrEmpty(pccProduct))
                    {
                        LocalMachine.PartofProductInstallation pccPoPI = ServiceProvider.LocalMachine.MeasureProductInstallation(pccProduct, "pcc", LocalMachine.DataAccessPreference.HotRetrieval);
                        if (!string.IsNullOrEmpty(pccPoPI.InstallLocation))
                        {
                            string pccPath = Path.GetDirectoryName(pccPoPI.InstallLocation);
                            if (!string.IsNullOrEmpty(pccPath))
                            {
                                return pccPath;
                            }
                        }
                    }
                    string? peaProduct = ServiceProvider.DetectionModel.GetProductCodeOfPackageId("pea");
                    if (!string.IsNullOrEmpty(peaProduct))
                    {
                        LocalMachine.PartofProductInstallation peaPoPI = ServiceProvider.LocalMachine.MeasureProductInstallation(peaProduct, "pea", LocalMachine.DataAccessPreference.HotRetrieval);
                        if (!string.IsNullOrEmpty(peaPoPI.InstallLocation))
                        {
                            string peaPath = Path.GetDirectoryName(peaPoPI.InstallLocation);
                            if (!string.IsNullOrEmpty(peaPath))
                            {
                                return peaPath;
                            }
                        }
                    }
                }
                // Reached with nothing detected, or when neither package reports a location; built
                // in EngagingServiceHandler.
                return suggestedInstallPath;
            }
            set
            {
                // Stores the choice, which the getter then returns ahead of every other source.
                if (value != userInstallPath)
                {
                    userInstallPath = value;
                    OnPropertyChanged("InstallPath");
                }
            }
        }

        /// <summary>Path entries can be either disabled or enabled depending on ...</summary>
        public bool InstallPathModify
        {
            get
            {
                // A settings setup may always edit the program folder, even when a settings value
                // exists.
                RootViewModel rvm = ServiceProvider.RootViewModel;
                if (rvm.SettingsSetup)
                {
                    return true; // not depending on rvm.DetectState
                }
                bool isInstallNotRepair = rvm.DetectState == DetectionState.Absent;
                bool isNotValueFromSettings = string.IsNullOrEmpty(settingsInstallPath);
                // Otherwise editing is allowed only for a fresh install without a settings value;
                // a repair, for example, gives false.
                return isInstallNotRepair && isNotValueFromSettings;
            }
        }

        /// <summary>
        /// Recomputes CentralPath on each read, so it can throw in the same cases as that getter.
        /// </summary>
        public bool IsCentralNetworkLocation { get { return IsNetworkOrMappedDrivePath(CentralPath); } }

        /// <summary>
        /// Builds a new PlanModel on every read; nothing is cached, so the plan follows the current
        /// paths.
        /// </summary>
        public PlanModel PlanModel { get { return CalcPlanModel(); } }

        /// <summary>
        /// When set, CalcPlanModel uses the LocationPrg layout even without a detected package or
        /// network path.
        /// </summary>
        public bool MultiPassModelSimulatesLocationPrg { get; set; }
        public string? PackageStdInstallLocation { get { return packageStdInstallLocation; } set { packageStdInstallLocation = value; } }

        #endregion

        #region ========== methods ==========

        #region  ========== public ==========

        /// <summary>
        /// Removes a single trailing backslash only: C:\A\ gives C:\A, C:\ gives C:, and C:\A\\
        /// gives C:\A\. An empty string is returned unchanged.
        /// </summary>
        public static string RemoveLastDirectorySeparatorChar(string path)
        {
            int length = path.Length;
            // Boundary condition: prevent index underflow to avoid an unhandled exception.
            if (length > 0)
            {
                string newPath = (path[path.Length - 1] == Path.DirectorySeparatorChar) ? path.Substring(0, length - 1) : path;
                return newPath;
            }
            return path;
        }

        public string CalculateCentralPath(CalculateCentralPathOptions request)
        {
            ILoggingService ls = ServiceProvider.ILoggingService;
            // SettingsSetup: assert UX skipped for UpgradeOption.Upgrade and sets it here
            if (request == CalculateCentralPathOptions.NotInstalled_Upgrade && string.IsNullOrEmpty(previousUpgradeCentralPath))
            {
                string msg = "No path for central path during for upgrade.";
                ls.Log(LogLevel.Error, msg, "#L#");
                throw new Exception(msg);
            }
            // Data copy from a workgroup installation accepts a settings central path only in UNC
            // form; a drive-letter path throws.
            if (request == CalculateCentralPathOptions.NotInstalled_DataCopy_WorkgroupOn && !string.IsNullOrEmpty(settingsCentralPath))
            {
                if (!IsNetworkPath(settingsCentralPath))
                {
                    string msg = "DataCopy from installation with workgroup requires an installation path in unc notation.";
                    ls.Log(LogLevel.Error, msg, "#L#");
                    throw new Exception(msg);
                }
            }
            // Reads std's InstallLocation directly from the machine. If it is empty and a related
            // std product is being major-upgraded or downgraded, that older product's location is
            // measured instead. The result may be null or empty.
            if (request == CalculateCentralPathOptions.Installed_LocalStd_HotRetrieval)
            {
                string normalizedNameStd = "std";
                string? productCode = ServiceProvider.DetectionModel.GetProductCodeOfPackageId(normalizedNameStd);
                LocalMachine.PartofProductInstallation poStd = ServiceProvider.LocalMachine.MeasureProductInstallation(productCode, normalizedNameStd, LocalMachine.DataAccessPreference.HotRetrieval);
                if (string.IsNullOrEmpty(poStd.InstallLocation) && ServiceProvider.DetectionModel.RelatedPackages.TryGetValue(normalizedNameStd, out RelatedPackageData? rpd))
                {
                    if (rpd.Operation == RelatedOperation.MajorUpgrade || rpd.Operation == RelatedOperation.Downgrade)
                    {
                        poStd = ServiceProvider.LocalMachine.MeasureProductInstallation(rpd.ProductCode, normalizedNameStd, LocalMachine.DataAccessPreference.HotRetrieval);
                    }
                }
                return poStd.InstallLocation;
            }
            if (request == CalculateCentralPathOptions.NotInstalled_Upgrade)
            {
                // Non-empty here, because the first check in this method threw otherwise.
                return previousUpgradeCentralPath!;
            }
            if (request == CalculateCentralPathOptions.Installed_ParallelStd)
            {
                string? result = netManagerXmlCentralPath;
                // With no NetManager path, the parallel-std request falls back to the UNC
                // suggestion and asks the user to uninstall.
                if (string.IsNullOrEmpty(netManagerXmlCentralPath))
                {
                    ServiceProvider.InstallationViewModel.AskUserToUninstall = true;
                    ServiceProvider.ILoggingService.Log(LogLevel.Standard, "netManagerXmlCentralPath is null - switch back to " + suggestedCentralPathUnc + " (suggestedCentralPathUnc)", "#L#");
                    return suggestedCentralPathUnc;
                }
                else
                {
                    return result;
                }
            }
            if (request == CalculateCentralPathOptions.Installed_LocalStd)
            {
                // Prefer packageStdInstallLocation over netManagerXmlCentralPath.
                string? source = packageStdInstallLocation;
                if (string.IsNullOrWhiteSpace(source))
                {
                    source = netManagerXmlCentralPath;
                }
                if (string.IsNullOrWhiteSpace(source))
                {
                    ServiceProvider.InstallationViewModel.AskUserToUninstall = true;
                    ServiceProvider.ILoggingService.Log(LogLevel.Standard, "packageStdInstallLocation is null - switch back to " + suggestedCentralPath + "(suggestedCentralPath)", "#L#");
                    // When both sources are missing, the local suggestion is used and the user is
                    // asked to uninstall.
                    return suggestedCentralPath;
                }
                else
                {
                    return source;
                }
            }
            // Only the IgnorePrevious and DataCopy requests get this far. Example: with no user or
            // settings value, WorkgroupOn returns \\HOST\C$\Data\T 5 and WorkgroupOff returns the
            // local suggestion.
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

        public static bool SameStringCaselessCommonLength(string a, string b)
        {
            // Compares only the shorter length: C:\Prog matches c:\program files\x. An empty
            // string matches anything, so callers check the lengths themselves.
            int commonLength = Math.Min(a.Length, b.Length);
            return string.Compare(a, 0, b, 0, commonLength, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        public static bool CheckCreateReadDeleteInDirectory(string path)
        {
            // A random file name avoids touching existing files. The current Windows account name
            // is written as one line, read back, compared, and then deleted.
            string filePath = Path.Combine(path, Path.GetRandomFileName());
            string content = WindowsIdentity.GetCurrent().Name + " is checking write access inside the setup.";
            bool result = true;
            // If the random name already exists, the write is skipped and the read compares that
            // file's first line instead.
            if (!File.Exists(filePath))
            {
                try
                {
                    using StreamWriter sw = File.CreateText(filePath);
                    sw.WriteLine(content);
                }
                catch
                {
                    result = false;
                }
            }
            if (result)
            {
                try
                {
                    using StreamReader sr = File.OpenText(filePath);
                    var s = sr.ReadLine();
                    if (s != content)
                    {
                        result = false;
                    }
                }
                catch
                {
                    result = false;
                }
            }
            // Deletion is attempted even after a failed write. A file that is still present, or an
            // exception, turns the result false.
            try
            {
                File.Delete(filePath);
                if (File.Exists(filePath))
                {
                    result = false;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        public static bool IsVolumeOfPathFixed(string path)
        {
            // For C:\Data the root is C:\ and root[1] is ':'. For \\srv\share the root starts with
            // two separators, so the check fails and false is returned.
            string root = Path.GetPathRoot(path);
            if (root[1] == Path.VolumeSeparatorChar)
            {
                DriveInfo info = new DriveInfo(root);
                if (info.DriveType == DriveType.Fixed)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public static bool IsNetworkPath(string path)
        {
            // \\srv\share\d parses as an absolute UNC Uri and gives true; C:\d parses as a file
            // Uri without UNC and gives false.
            return Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && uri.IsUnc;
        }

        public static bool IsNetworkOrMappedDrivePath(string path)
        {
            if (IsNetworkPath(path))
            {
                return true;
            }
            try
            {
                // Example: Z:\Data has root Z:\, which is true only if Z is a mapped network
                // drive. Roots without a drive letter, and any exception such as invalid
                // characters, give false.
                string? volumeOrNull = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(volumeOrNull) || volumeOrNull.Length < 2 || volumeOrNull[1] != Path.VolumeSeparatorChar)
                {
                    return false;
                }
                DriveInfo info = new DriveInfo(volumeOrNull);
                return info.DriveType == DriveType.Network;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// only use this for winpath
        /// </summary>
        public static bool PathsEqual(string a, string b)
        {
            try
            {
                // GetFullPath resolves relative parts, so C:\A\..\B\ and c:\b compare equal after
                // the trailing separator is removed and case is ignored.
                string pa = RemoveLastDirectorySeparatorChar(Path.GetFullPath(a));
                string pb = RemoveLastDirectorySeparatorChar(Path.GetFullPath(b));
                return string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true; // Assume equal to avoid breaking the function's effect on state
            }
        }

        public static string GetNetManagerXmlPath(string? tag = null, string? version = null)
        {
            ILoggingService? ls = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);
            // When omitted, tag and version come from the configuration; DormerioServices is
            // required in that case.
            tag = tag ?? ServiceProvider.Current.GetService<DormerioServices>(ErrorAction.Exception)!.Configuration.Tag;
            version = version ?? ServiceProvider.Current.GetService<DormerioServices>(ErrorAction.Exception)!.Configuration.Version;
            // The file is looked up under CommonApplicationData, then the fixed vendor folder,
            // then tag\version\Etc.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dormebex", tag, version, "Etc", "NetManager.Xml");
            string result = string.Empty;
            XmlDocument doc = new XmlDocument();
            try
            {
                if (File.Exists(path))
                {
                    doc.Load(path);
                    // A missing file, or a missing Path node under the root element, yields an
                    // empty string rather than null.
                    result = doc.SelectSingleNode("/DormerioNetManagerSettings/Path/text()")?.Value ?? string.Empty;
                    ls?.Log(LogLevel.Standard, "In File " + path + " the path is " + result, "#L#");
                }
                else
                {
                    ls?.Log(LogLevel.Standard, "File " + path + " does not exist.", "#L#");
                }
            }
            catch (Exception ex)
            {
                // A load or parse failure also returns empty, but first flags AskUserToUninstall
                // and logs the exception.
                ServiceProvider.InstallationViewModel.AskUserToUninstall = true;
                ls?.Log(LogLevel.Standard, ex.ToPrettyString(), "#L#");
            }
            return result;
        }

        public static List<string> GetPresentPackagesWithRegionTrait(DetectionModel dm, RegionTraits trait)
        {
            List<string> list = new List<string>();
            IEnumerable<Package> enumeratePresent = dm.DataRef.Present;
            foreach (Package package in enumeratePresent)
            {
                // Only names of 3 or 6 characters are considered, and their first three letters,
                // lowercased, pick the region. A 3- or 6-letter name with an unknown prefix makes
                // NormalizedNameMatchesRegionTrait throw.
                if (package.Name.Length == 3 || package.Name.Length == 6)
                {
                    string norm = package.Name.Substring(0, 3).ToLower();
                    bool putIt = NormalizedNameMatchesRegionTrait(norm, trait);
                    // HasFeatures requires every feature other than LocationPrg to be Local; a
                    // package with no features passes.
                    if (putIt && trait.HasFlag(RegionTraits.HasFeatures))
                    {
                        foreach (string key in package.FeatureStates.Keys)
                        {
                            if (key != LocationPrg)
                            {
                                if (package.FeatureStates[key] != FeatureState.Local)
                                {
                                    putIt = false;
                                    break;
                                }
                            }
                        }
                    }
                    // HasLocationPrg requires the feature to be present and Local. Example: std
                    // with LocationPrg=Local passes StdLike|HasLocationPrg, while std without the
                    // key is dropped.
                    if (putIt && trait.HasFlag(RegionTraits.HasLocationPrg))
                    {
                        if (package.FeatureStates.Keys.Contains(LocationPrg))
                        {
                            if (package.FeatureStates[LocationPrg] != FeatureState.Local)
                            {
                                putIt = false;
                            }
                        }
                        else
                        {
                            putIt = false; // no providence
                        }
                    }
                    if (putIt)
                    {
                        list.Add(package.Name);
                    }
                }
            }
            return list;
        }

        public static List<string> GetRelatedPackagesWithRegionTrait(DetectionModel dm, RegionTraits trait)
        {
            List<string> list = new List<string>();
            if (dm.RelatedPackages == null)
            {
                // A null dictionary is treated as having no related packages.
                return list; // empty
            }
            LocalMachine lm = ServiceProvider.LocalMachine;
            foreach (KeyValuePair<string, RelatedPackageData> pair in dm.RelatedPackages)
            {
                // Only related products being replaced by major upgrade or downgrade count; other
                // operations are skipped.
                if (pair.Value.Operation != RelatedOperation.MajorUpgrade && pair.Value.Operation != RelatedOperation.Downgrade)
                {
                    continue;
                }
                string normalizedName = pair.Key;
                if (normalizedName.Length != 3 && normalizedName.Length != 6)
                {
                    continue;
                }
                string norm = normalizedName.Substring(0, 3).ToLower();
                bool putIt = NormalizedNameMatchesRegionTrait(norm, trait);
                if (putIt && (trait.HasFlag(RegionTraits.HasFeatures) || trait.HasFlag(RegionTraits.HasLocationPrg)))
                {
                    // The related product is measured on the machine by its product code; a null
                    // feature list counts as empty.
                    var pci = lm.MeasureProductCode(pair.Value.ProductCode);
                    List<string> localFeatures = pci.LocalFeatures ?? new List<string>();
                    // filter features before contains locationprg
                    if (trait.HasFlag(RegionTraits.HasFeatures) && !localFeatures.Except(new string[] { LocationPrg }).Any())
                    {
                        putIt = false;
                    }
                    if (putIt && trait.HasFlag(RegionTraits.HasLocationPrg))
                    {
                        if (!localFeatures.Contains(LocationPrg))
                        {
                            putIt = false;
                        }
                    }
                }
                if (putIt)
                {
                    list.Add(normalizedName);
                }
            }
            return list;
        }

        #endregion

        #region ========== private ==========

        /// <summary>
        /// Maps the three-letter prefix to a region flag: etc, lib, pcc, pea and prg need
        /// AlwaysLocal; std, aow, tex and mod need StdLike. Anything else throws, with the prefix
        /// as the parameter name.
        /// </summary>
        private static bool NormalizedNameMatchesRegionTrait(string norm, RegionTraits trait)
        {
            switch (norm)
            {
                case "etc":
                case "lib":
                case "pcc":
                case "pea":
                case "prg":
                    return trait.HasFlag(RegionTraits.AlwaysLocal);
                case "std":
                case "aow":
                case "tex":
                case "mod":
                    return trait.HasFlag(RegionTraits.StdLike);
                default:
                    throw new ArgumentException("Unknown name for region.", norm);
            }
        }

        public void ReadSettings(Dictionary<string, string> content, LaunchAction la)
        {
            // Only an Install launch takes settings values; for other actions the settings fields
            // stay null and lock nothing.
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

        public List<string> GetPathsForSettings()
        {
            // Each entry is key=value. InstallPath is always written; CentralPath is left out for
            // the Upgrade radio, whose central path comes from the previous installation.
            List<string> list = new List<string>
            {
                "InstallPath=" + InstallPath,
            };

            RootViewModel rvm = ServiceProvider.RootViewModel;
            if (rvm.UpgradeViewRadio != UpgradeOption.Upgrade)
            {
                list.Add("CentralPath=" + CentralPath);
            }
            return list;
        }

        /// <summary>
        /// Walks from the full path toward the root and returns the deepest folder that exists.
        /// Example: D:\A\B\C with only D:\A present gives D:\A; if nothing exists, none is
        /// returned.
        /// </summary>
        private static string? GetExistingPath(string path, string none)
        {
            string[] parts = path.Split(Path.DirectorySeparatorChar);
            for (int i = parts.Length; i > 0; i--)
            {
                string p = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Take(i).ToArray());
                if (Directory.Exists(p))
                {
                    return p;
                }
            }
            return none;
        }

        private void WaitingInstallStateEventHandler()
        {
            // Previous paths are captured only when a previous installation was detected;
            // otherwise the earlier values are kept.
            PreviousDormerioViewModel pavm = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Exception)!;
            if (pavm.HasContent)
            {
                previousUpgradeCentralPath = pavm.CentralPath;
                previousUpgradeInstallPath = pavm.ProgramPath;
            }
            DetectionModel dm = ServiceProvider.Current.GetService<DetectionModel>(ErrorAction.Exception)!;
            // Overwritten on every Waiting notification, so the list reflects the latest
            // detection.
            presentPackagesFeaturingLocationPrg = GetPresentPackagesWithRegionTrait(dm, RegionTraits.StdLike | RegionTraits.HasLocationPrg);
        }

        private void ChangedRootViewModelEventHandler(object sender, PropertyChangedEventArgs e)
        {
            RootViewModel rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception)!;
            // Every root property change arrives here; only a change of InstallState to Waiting
            // triggers the snapshot.
            if (sender == rvm && e.PropertyName == "InstallState" && rvm.InstallState == InstallationState.Waiting)
            {
                WaitingInstallStateEventHandler();
            }
        }

        /// <summary>
        /// The dialog opens at the deepest existing part of the current value, or at the fallback.
        /// Cancelling returns the previous value unchanged.
        /// </summary>
        private string? DisplayBrowserDialog(string fallback, string previous)
        {
            VistaFolderBrowserDialog fbd = new VistaFolderBrowserDialog();
            fbd.Multiselect = false;
            fbd.AllowNonStoragePlaces = false;
            fbd.SelectedPath = GetExistingPath(previous, fallback);
            if (ServiceProvider.DialogService.ShowDialog(fbd))
            {
                return fbd.SelectedPath;
            }
            return previous;
        }

        private void ExecuteCentralCommand(object param)
        {
            // The dialog falls back to the system drive root when no part of the current central
            // path exists.
            string? path = DisplayBrowserDialog(Path.GetPathRoot(Environment.SystemDirectory), CentralPath);
            // A UNC choice is accepted only if the create, read and delete probe succeeds there;
            // otherwise an error box is shown and nothing changes.
            bool validUnc = IsNetworkPath(path);
            if (validUnc)
            {
                if (!CheckCreateReadDeleteInDirectory(path))
                {
                    ServiceProvider.DialogService.ShowMessageBox(Resources.Error_UncCentralPath, "", MessageBoxButton.OK, MessageBoxImage.None);
                }
                else
                {
                    CentralPath = path;
                }
            }
            else
            {
                RootViewModel rvm = ServiceProvider.RootViewModel;
                // True when the flow is UpgradeKeep and the previous installation used a
                // workgroup; a local path is then refused because UNC is required.
                bool withoutWorkgroup = rvm.CurrentSubFlow == FlowDescription.UpgradeKeep && ServiceProvider.PreviousDormerioViewModel.IsWorkgroup;
                // A local choice must lie on a fixed drive; removable, network-mapped and optical
                // drives are refused.
                bool validLocal = IsVolumeOfPathFixed(path);
                if (!validLocal)
                {
                    ServiceProvider.DialogService.ShowMessageBox(Resources.Error_LocalCentralPath, "", MessageBoxButton.OK, MessageBoxImage.None);
                }
                else
                {
                    if (withoutWorkgroup)
                    {
                        ServiceProvider.DialogService.ShowMessageBox(Resources.Error_UncRequiredByDataCopyFromWorkgroup, "", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                    else
                    {
                        CentralPath = path;
                    }
                }
            }
        }

        private void ExecuteInstallCommand(object param)
        {
            string? path = DisplayBrowserDialog(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), InstallPath);
            // The picked folder is converted first, and the overlap check below runs on the
            // converted result.
            string result = Dormerio.Models.Plan.InstallPath.ConvertToNoSubstPath(path);
            bool useless = false;
            string displayName = string.Empty;
            PreviousDormerioViewModel pavm = ServiceProvider.PreviousDormerioViewModel;
            foreach (ReadTracesOfAnInstallation track in pavm.GetTracesOfDetectedPrevious())
            {
                string? previousInstallPath = track.GetPathProgramFiles()?.TrimEnd(Path.DirectorySeparatorChar);
                // A folder equal to or beneath an earlier installation's program folder is
                // refused. For example, C:\P\Old\Sub is refused against C:\P\Old, while the
                // shorter C:\P and the sibling C:\P\Older are allowed.
                if (!string.IsNullOrEmpty(previousInstallPath) && result.Length >= previousInstallPath.Length && SameStringCaselessCommonLength(result + Path.DirectorySeparatorChar, previousInstallPath + Path.DirectorySeparatorChar))
                {
                    useless = true;
                    displayName = track.DisplayName;
                }
            }
            if (useless)
            {
                // When several earlier installations match, the name from the last matching trace
                // is shown.
                MessageBox.Show(string.Format(Resources.Error_PreviousDormerioPathUsed, displayName), ServiceProvider.InstallationViewModel.Headline, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                InstallPath = result;
            }
        }

        private PlanModel CalcPlanModel()
        {
            PlanModel result = new PlanModel();
            DormerioServices ass = ServiceProvider.Current.GetService<DormerioServices>(ErrorAction.Exception)!;
            EngineModel em = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception)!;
            string tag = ass?.Configuration.Tag ?? "Generic";
            string version = ass?.Configuration.Version ?? "99";
            // The Etc folder for the MSI sits under CommonApplicationData, then the vendor folder,
            // then tag and version, with defaults Generic and 99.
            result.PathItsAllNew = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dormebex", tag, version);
            result.PathEtcMsi = Path.Combine(result.PathItsAllNew, "Etc");
            result.PathPrgMsi = InstallPath;
            result.PathNetMsi = CentralPath;

            // In the default layout, Std, Aow and Mod all share CentralPath\Std, and NetManager
            // content points at the central path.
            result.PathStdMsi = Path.Combine(CentralPath, "Std");
            result.PathAowMsi = Path.Combine(CentralPath, "Std");
            result.PathModMsi = Path.Combine(CentralPath, "Std");
            result.PathForContentOfNetManagerXml = CentralPath;

            RootViewModel? rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Null);
            // True when a product is detected as installed, or when no RootViewModel exists.
            bool isInstallNotModify = rvm != null ? rvm.DetectState != DetectionState.Absent : true;
            // Std counts as relocated when the NetManager path and std's install location are both
            // known and PathsEqual finds them different.
            bool stdRelocated = isInstallNotModify && !string.IsNullOrEmpty(netManagerXmlCentralPath) && !string.IsNullOrEmpty(PackageStdInstallLocation) && !PathsEqual(netManagerXmlCentralPath, PackageStdInstallLocation);
            if (stdRelocated)
            {
                ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null)?.Log(LogLevel.Standard, "Std relocation detected: NetManager.xml='" + netManagerXmlCentralPath + "' differs from std InstallLocation='" + PackageStdInstallLocation + "'. Enabling parallel-std and preserving the relocated path.", "#L#");
            }
            // Example: with InstallPath C:\PF\S\T 5, Std goes to C:\PF\S\T 5\Std\Std and Aow to
            // ...\Aow\Std, and the net path becomes the install path itself.
            if (IsCentralNetworkLocation || presentPackagesFeaturingLocationPrg.Any() || MultiPassModelSimulatesLocationPrg || stdRelocated)
            {
                result.Amd.Add("LocationPrg");
                result.PathStdMsi = Path.Combine(InstallPath, @"Std\Std");
                result.PathAowMsi = Path.Combine(InstallPath, @"Aow\Std");
                result.PathModMsi = Path.Combine(InstallPath, @"Mod\Std");
                result.PathNetMsi = InstallPath;
                if (stdRelocated)
                {
                    // Only when relocated does the NetManager content keep the detected path;
                    // otherwise it stays the CentralPath set above.
                    result.PathForContentOfNetManagerXml = netManagerXmlCentralPath;
                }
            }
            return result;
        }

        #endregion

        #endregion

        #region ========== IServiceUser ==========

        void IServiceUser.EngagingServiceHandler(ServiceProvider sp)
        {
            DormerioServices ass = ServiceProvider.DormerioServices;
            string tag = ass?.Configuration.Tag ?? "Generic";
            string version = ass?.Configuration.Version ?? "99";
            string reg = ass?.Configuration.Reg ?? "Generic";
            // Example: with tag T and version 5, the local suggestion becomes the system drive
            // root, then Data, then the product folder, then T 5.
            suggestedCentralPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Data", "Dormerio", tag + " " + version);
            char separator = Path.DirectorySeparatorChar;
            string computerName = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "Host";
            string systemDrive = "C$";
            if (!string.IsNullOrEmpty(Path.GetPathRoot(Environment.SystemDirectory)))
            {
                // The first character of the system root, followed by $, names the administrative
                // share; C$ is used when the root is empty.
                systemDrive = Path.GetPathRoot(Environment.SystemDirectory)[0] + "$";
            }
            // Example: host HOST on drive C gives \\HOST\C$\Data\T 5, which has no product folder
            // level, unlike the local suggestion.
            suggestedCentralPathUnc = string.Format("{0}{1}{2}{3}{4}{5}Data{6}{7} {8}", separator, separator, computerName, separator, systemDrive, separator, separator, tag, version);
            // ProgramW6432 points to the 64-bit Program Files folder; when it is unset, Program
            // Files under the system root is used.
            suggestedInstallPath = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Path.GetPathRoot(Environment.SystemDirectory) + "Program Files", "Dormerio", tag + " " + version);
            LocalMachine lm = ServiceProvider.LocalMachine;
            // The version must parse as an integer, or int.Parse throws a FormatException here.
            LocalMachine.PathInformation pi = lm.MeasurePathQuery(tag, reg, int.Parse(version));
            dataDrivePathRegPath = pi.PathDataFromInstallRootKey;
            netManagerXmlCentralPath = pi.PathNetFromNetManagerFile;
        }

        void IServiceUser.EngagingViewModelHandler(ServiceProvider sp)
        {
            RootViewModel rvm = ServiceProvider.RootViewModel;
            // Subscribes once per engagement, so ChangedRootViewModelEventHandler sees every later
            // root property change.
            rvm.PropertyChanged += ChangedRootViewModelEventHandler;
        }

        void IServiceUser.ClosingServiceHandler()
        {
        }

        #endregion

        /// <summary>
        /// The NotInstalled values apply when detection reports Absent, and the Installed values
        /// when something is present. CentralPath never produces Installed_LocalStd_HotRetrieval,
        /// so that value is used only when callers pass it directly.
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
        }
    }

#nullable restore
}
