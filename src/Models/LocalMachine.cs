using Dormerio.Enums;
using Dormerio.Helper.PrettyException;
using Dormerio.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dormerio.Models
{
    using DataAccessPreference = LocalMachine.DataAccessPreference;
    using PathInformation = LocalMachine.PathInformation;
    using DependenciesOfProvider = LocalMachine.DependenciesOfProvider;
    using FeaturesOfProductCode = LocalMachine.FeaturesOfProductCode;
    using PartofProductInstallation = LocalMachine.PartofProductInstallation;
    using LocalizationInformation = LocalMachine.LocalizationInformation;

    /// <summary>
    /// Per-session store of facts read from the machine; each Measure method reads once and keeps
    /// the result, and Reset empties every store so the next query reads again.
    /// </summary>
    public class LocalMachine
    {
        public enum DataAccessPreference
        {
            PreferCache,
            HotRetrieval
        }

        #region Conclusion

        public bool HasData { get; set; }

        /// <summary>
        /// Once one of "ANWID_" Registy key was found before detect installation, the value will be non-zero.
        /// It's used for determining the month that was put into "_root" in the case the former installation was found.
        /// </summary>
        private int arpReference;

        /// <summary>
        /// Reference is found
        /// </summary>
        public int ArpReference
        {
            get => arpReference;
            set => arpReference = value;
        }

        private int sysTestResult;
        public int SysTestResult
        {
            get => sysTestResult;
            set => sysTestResult = value;
        }

        #endregion

        #region Measurements through MSI

        public List<DependenciesOfProvider> AllProvider { get; }
        public List<FeaturesOfProductCode> AllProductCode { get; }
        public List<PartofProductInstallation> AllProductInstallation { get; }

        #endregion

        #region Measurements of EngineModel.Engine

        // user and all
        public List<PathInformation> AllPathQuery { get; }

        #endregion

        #region Measurements about present installation

        public List<Dormerio.Models.PreviousDormerio.ReadTracesOfAnInstallation> AllPrevious { get; }
        public List<Package> WixPackageFeature { get; }
        public List<RelatedPackageData> WixMsiPackageRelated { get; }
        public RelatedBundleInformation WixBundleUpgrade { get; set; }
        public List<RelatedBundleInformation> WixBundleDetect { get; }
        #endregion

        #region Localization

        /// <summary>
        /// Only a key under {HKLM|HKCU}\Software\Dormebex\Dormerio is analysed to define country number.<br/>
        /// 1033(US), 1031(DE), 1036(FR), 1034(ES), 1040(IT), 1045(PL), 1071(RU)
        /// </summary>
        public LocalizationInformation LocalizationInformations { get; private set; }

        #endregion

        public LocalMachine()
        {
            HasData = false;
            arpReference = 0;
            AllProvider = new List<DependenciesOfProvider>();
            AllProductCode = new List<FeaturesOfProductCode>();
            AllPathQuery = new List<PathInformation>();
            AllPrevious = new List<PreviousDormerio.ReadTracesOfAnInstallation>();
            WixPackageFeature = new List<Package>();
            WixMsiPackageRelated = new List<RelatedPackageData>();
            WixBundleUpgrade = null;
            WixBundleDetect = new List<RelatedBundleInformation>();
            sysTestResult = 0;
            AllProductInstallation = new List<PartofProductInstallation>();
            LocalizationInformations = null;
        }

        #region Merging WiX Engine

        public SysTest GetSysTestResult() => (SysTest)sysTestResult;

        #endregion

        #region Measurement by MSI methods

        /// <summary>
        /// Returns the cached entry for this provider, or reads its dependents once and caches
        /// them; a null or unknown provider is cached as an entry too.
        /// </summary>
        public DependenciesOfProvider MeasureProvider(string provider)
        {
            // Referring to the Providers in registry, when an MSI is installed.
            DependenciesOfProvider target = AllProvider.FirstOrDefault(dop => dop.Provider == provider);
            // The first entry with a matching provider wins, so repeated calls never add
            // duplicates.
            if (target == null)
            {
                (string _, List<string> dependentProducts) = Services.BundleService.GetDependenciesWhereHasBundle(provider);
                var dependenciesOfProvider = new DependenciesOfProvider() { Provider = provider, Dependencies = dependentProducts };
                AllProvider.Add(dependenciesOfProvider);
                return dependenciesOfProvider;
            }
            return target;
        }

        /// <summary>
        /// Return always same object because inreparable.
        /// </summary>
        /// <param name="productCode"></param>
        /// <returns></returns>
        public FeaturesOfProductCode MeasureProductCode(string productCode)
        {
            // Productcode is exactly edition, if it's pack it can be installed multiple times.
            // Previously some features might be installed per machine / user. Now it's always common due the EULA requirement.
            // "Feature" in MSI would be useful for identification if and only if it's unique, however it's not and moreover not disclosed.
            FeaturesOfProductCode target = AllProductCode.FirstOrDefault(dop => dop.Code == productCode);
            // A product code read once is never read again, so features changed later in the
            // session stay stale until Reset.
            if (target == null)
            {
                (string productName, List<string> localFeaturesAMachine, List<string> absentFeaturesAMachine) = Services.BundleService.GetSelectedFeaturesFromUuid(productCode);
                var featuresOfProductCode = new FeaturesOfProductCode() { Code = productCode, Name = productName, LocalFeatures = localFeaturesAMachine, AbsentFeatures = absentFeaturesAMachine };
                AllProductCode.Add(featuresOfProductCode);
                return featuresOfProductCode;
            }
            else
            {
                // Entries may carry null lists (AbsentFeatures is JsonIgnore and so is missing
                // after deserialising), so callers can rely on non-null lists here.
                if(target.LocalFeatures == null)
                    target.LocalFeatures = new List<string>();
                if(target.AbsentFeatures == null)
                    target.AbsentFeatures = new List<string>();
                return target;
            }
        }

        /// <summary>
        /// net -> XMLpath, data -> data storage.
        /// </summary>
        /// <param name="tag">tag</param>
        /// <param name="reg">RegWithPpoint</param>
        /// <param name="mainRelease">2025 2024 2023 2022</param>
        /// <returns>PathInformation</returns>
        public PathInformation MeasurePathQuery(string tag, string reg, int mainRelease)
        {
            // The cache key is the pair of tag and release, so one tag gives a separate entry per
            // release, for example 2024 and 2023.
            PathInformation target = AllPathQuery.FirstOrDefault(pq => pq.Tag == tag && pq.ReleaseNumber == mainRelease);
            if (target == null)
            {
                target = new PathInformation();
                target.Tag = tag;
                target.ReleaseNumber = mainRelease;
                target.PathNetFromNetManagerFile = PathViewModel.GetNetManagerXmlPath(tag, mainRelease.ToString());
                // The release is passed as text, for example 2024 becomes "2024", to find the
                // install root values.
                target.PathDataFromInstallRootKey = DormerioServices.ReadFromInstallRootValues(reg, mainRelease.ToString(), "DataDrive", "DataPath");
                AllPathQuery.Add(target);
            }
            return target;
        }

        /// <summary>
        /// Basic. You can refer to WixPackageFeature via productCode
        /// </summary>
        /// <param name="productCode"></param>
        /// <param name="packageId"></param>
        /// <param name="dap"></param>
        /// <returns></returns>
        public PartofProductInstallation MeasureProductInstallation(string productCode, string packageId, DataAccessPreference dap)
        {
            // Very hot data because people can freely move installation directory using folder dialog,
            // They can change the install location using "Modify" in wix ui, but they can do that only for a feature they installed.
            // They cannot modify location of features they didn't installed.
            // Whether they can install or not a feature is depenendent on WixPackageFeature, which result in MSI property overriding in UI,
            // this means InstallLocation is no longer derived from installation, instead there's chance to change location directly through the same UI.
            // Therefore a start up screen have to retreive its value again and again with hot retrieval option. 
            // Considering InstallLocation would change but not InstallSource, PreferCache is fine for InstallSource.
            PartofProductInstallation target = AllProductInstallation.FirstOrDefault(item => item.ProductCode == productCode);
            // HotRetrieval always reads MSI again, even when an entry exists, because
            // InstallLocation can change during the session.
            if (target == null || dap == DataAccessPreference.HotRetrieval)
            {
                var pi = new Microsoft.Deployment.WindowsInstaller.ProductInstallation(productCode);
                var partofProductInstallation = new PartofProductInstallation() { ProductCode = productCode, PackageId = packageId, InstallLocation = pi.InstallLocation, InstallSource = pi.InstallSource };
                if(dap == DataAccessPreference.HotRetrieval)
                {
                    // Inserting at the front keeps the freshest entry first, which FirstOrDefault
                    // returns on a later PreferCache call; older entries stay in the list, so it
                    // grows by one per hot call.
                    AllProductInstallation.Insert(0, partofProductInstallation);
                }
                else
                {
                    // Reached only on a cache miss with PreferCache, so no duplicate is appended
                    // here.
                    AllProductInstallation.Add(partofProductInstallation);
                }
                return partofProductInstallation;
            }
            return target;
        }

        public LocalizationInformation MeasureLocalizationInformation()
        {
            // Computed once per session; only Reset clears it so it is read again.
            if (LocalizationInformations == null)
            {
                var localizationInformation = new LocalizationInformation();

                localizationInformation.RegCountry = DormerioServices.ReadCountryFromSettings(ServiceProvider.DormerioServices.Configuration);

                var engine = ServiceProvider.EngineModel;
                var inspcountry = engine.Engine.StringVariables["DefaultCountry"];
                // "#" is treated as no value and stored as an empty string.
                localizationInformation.SvCountry = (inspcountry != "#") ? inspcountry : string.Empty;

                this.LocalizationInformations = localizationInformation;
                return localizationInformation;
            }
            return this.LocalizationInformations;
        }

        /// <summary>
        /// arm64/x64
        /// </summary>
        /// <returns></returns>
        public String ProcessorArchitectureAsLowerCase()
        {
            // Any failure, such as a missing variable, is logged and turns into an empty string
            // instead of an exception.
            try
            {
                var engine = ServiceProvider.EngineModel;
                return engine.Engine.StringVariables["Arm64_Check"].ToLower();
            }
            catch (Exception ex)
            {
                ServiceProvider.ILoggingService.Log(LogLevel.Standard, $"No StringVariable for ProcessorArchitecture {ex.Message}", "#L#");
                return string.Empty;
            }
        }

        #endregion

        #region Measurement by WiX methods

        /// <summary>
        /// Only the first non-empty set is kept; later calls are ignored until Reset. An empty
        /// array leaves the list empty, so the next call can still fill it.
        /// </summary>
        public void SetupReadTracesOfAnInstallation(PreviousDormerio.ReadTracesOfAnInstallation[] data)
        {
            if (AllPrevious.Count == 0)
            {
                AllPrevious.AddRange(data);
            }
        }
        public void SetupPresentPackage(IEnumerable<Package> packages)
        {
            if (WixPackageFeature.Count == 0)
            {
                // ToList makes the sequence run once, at this point.
                WixPackageFeature.AddRange(packages.ToList());
            }
        }

        /// <summary>
        /// This method saves RelatedBundleInformation received in wix-event DetectRelatedBundle.
        /// </summary>
        /// <param name="rbi">related bundle in Wix</param>
        public void SaveUpdateBundle(RelatedBundleInformation rbi)
        {
            // Each call overwrites the earlier value, so only the last related bundle reported is
            // kept.
            WixBundleUpgrade = rbi; // only one
        }

        /// <summary>
        /// This method saves RelatedBundleInformation list received in wix-event DetectComplete.
        /// </summary>
        /// <param name="bundles">Entire detected related bundle in Wix</param>
        public void SaveUpgradeBundle(List<RelatedBundleInformation> bundles)
        {
            // Only the first non-empty list is kept, the same way as the other Setup and Save
            // methods.
            if (WixBundleDetect.Count == 0)
            {
                WixBundleDetect.AddRange(bundles);
            }
        }

        public void SaveRelatedPackage(IEnumerable<RelatedPackageData> packages)
        {
            if (WixMsiPackageRelated.Count == 0)
            {
                WixMsiPackageRelated.AddRange(packages);
            }
        }

        #endregion

        /// <summary> To wash out all query data. </summary>
        public void Reset()
        {
            HasData = false;
            arpReference = 0;
            AllProvider.Clear();
            AllProductCode.Clear();
            AllPathQuery.Clear();
            AllPrevious.Clear();
            WixPackageFeature.Clear();
            WixMsiPackageRelated.Clear();
            WixBundleUpgrade = null;
            WixBundleDetect.Clear();
            sysTestResult = 0;
            AllProductInstallation.Clear();
            LocalizationInformations = null;
        }

        /// <summary>
        /// A set of a provider and (package) products, this item will be saved to a cache json file.
        /// </summary>
        public class DependenciesOfProvider
        {
            /// <summary>
            /// Order fixes where each property is placed in the cache json file.
            /// </summary>
            [JsonProperty(Order = 1)]
            public string Provider { get; set; }

            /// <summary>
            /// Wixobj Code or "CodeEnd"
            /// </summary>
            [JsonProperty(Order = 2)]
            public List<string> Dependencies { get; set; }
        }

        /// <summary>
        /// A set of a Code(productcode) and features, this item will be saved to a cache json file.
        /// </summary>
        public class FeaturesOfProductCode
        {
            [JsonProperty(Order = 1)]
            public string Code { get; set; }

            [JsonProperty(Order = 2)]
            public string Name { get; set; }

            [JsonProperty(Order = 3)]
            public List<string> LocalFeatures { get; set; }

            /// <summary>
            /// Absent ones of a Code MSI. Wixobj Code used to measure the validity.
            /// </summary>
            [JsonIgnore]
            public List<string> AbsentFeatures { get; set; }
        }

        /// <summary>
        /// A set of a tag, $ANWIDnet and related installation path calculated upon RegWithPoint, this item will be saved to a cache json file.
        /// </summary>
        public class PathInformation
        {
            /// <summary>
            /// Dormerio-2024-1.1: %ANWID_net%
            /// </summary>
            [JsonProperty(Order = 1)]
            public string Tag { get; set; }

            /// <summary>
            /// 2024
            /// </summary>
            [JsonProperty(Order = 2)]
            public int ReleaseNumber { get; set; }

            /// <summary>
            /// Represents $ANWID_net
            /// </summary>
            public string PathNetFromNetManagerFile;
            /// <summary>
            /// DataDrive
            /// DataPath
            /// </summary>
            public string PathDataFromInstallRootKey;
        }

        /// <summary>
        /// Wrapping MSI reading to achieve hot retrieval. 
        /// </summary>
        public class PartofProductInstallation
        {
            [JsonProperty(Order = 1)]
            public string ProductCode;
            [JsonProperty(Order = 2)]
            public string PackageId;
            [JsonProperty(Order = 3)]
            public string InstallLocation;
            [JsonProperty(Order = 4)]
            public string InstallSource;
            /// <summary>
            /// Poq has no JsonProperty attribute but, as a public field, Newtonsoft.Json still
            /// serialises it by default.
            /// </summary>
            public string Poq;
        }

        public class LocalizationInformation
        {
            [JsonProperty(Order = 1)]
            public string RegCountry;
            [JsonProperty(Order = 2)]
            public string SvCountry;

        }
    }
}
