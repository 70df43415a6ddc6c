/*
 * Builds a package and feature plan for the installer bootstrapper from three sources: content
 * nuggets read from the build configuration, the detected package data and related packages, and
 * an optional master plan. The constructor maps each package id to its nugget. It then
 * precomputes, for each supported package, the detected features that match the plan model, plus
 * the nugget's international features that are detected, and the Calculate methods reuse that
 * table. Most plan members start from the master plan's result, or from an empty collection or
 * default value when there is none, and then add entries for this package set. GetSupportedPackage
 * caches the configured package ids in a static array shared by every instance.
 */
using Dormerio.Enums;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Nini.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using static Dormerio.BuildConfiguration;
using Dormerio.Contracts;
using Dormerio.Helper;
using Dormerio.ViewModels;
using System.IO;

namespace Dormerio.Models
{
    public class PlanPbc : IPlanPackageAndFeatures
    {
        /// <summary>
        /// Filled on the first GetSupportedPackage call and reused afterwards by every instance, so
        /// later configuration changes are not picked up.
        /// </summary>
        private static string[] supportedPackages = null;

        /// <summary>
        /// Never null after construction, because a null argument is replaced by a new PlanModel.
        /// </summary>
        private readonly PlanModel planModel;

        /// <summary>
        /// Detected data keyed by package id. CalculatePackageFeatures and CalculateFeatures index
        /// it for each supported id, so every such id must be a key or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string, PackageData> packageData;

        private Dictionary<string, RelatedPackageData> relatedPackage;

        /// <summary>
        /// Maps each package id to the content nugget that lists it, so a nugget with several ids
        /// appears under each of them.
        /// </summary>
        private Dictionary<string, ContentNugget> packageIdNuggets;

        /// <summary>
        /// May be null, in which case each delegating member falls back to a default value or an
        /// empty collection.
        /// </summary>
        private Plan masterPlan;

        /// <summary>
        /// The features chosen for this plan, per supported package; assigned only in the
        /// constructor, so later changes to the plan model are not reflected here.
        /// </summary>
        private Dictionary<string, List<FeatureId>> packageFeatures;

        public PlanPbc(PlanModel planModel, List<ContentNugget> cn, Dictionary<string, PackageData> dmd, Dictionary<string, RelatedPackageData> rmd, Plan masterPlan)
        {
            this.masterPlan = masterPlan;
            packageIdNuggets = SetupPackageNugget(cn);
            this.planModel = planModel ?? new PlanModel();
            packageData = dmd;
            relatedPackage = rmd;
            // Runs last because it reads packageIdNuggets, planModel and packageData, which are
            // set above.
            packageFeatures = CalculatePackageFeatures();
        }

        /// <summary>
        /// Concatenates the PackageId lists of all configured nuggets in order. An id listed by two
        /// nuggets appears twice, which would make the Add in CalculatePackageFeatures throw
        /// ArgumentException.
        /// </summary>
        public static string[] GetSupportedPackage()
        {
            if (supportedPackages == null)
            {
                BuildConfiguration config = ServiceProvider.DormerioServices.Configuration;
                List<ContentNugget> cn = ContentNugget.Read(config);
                List<string> packages = new List<string>();
                foreach (var nugget in cn)
                {
                    packages.AddRange(nugget.PackageId);
                }

                supportedPackages = packages.ToArray();
            }

            return supportedPackages;
        }

        /// <summary>
        /// Returns the input lines, in their order, that do not start with any supported package id
        /// of exactly three characters; longer or shorter ids are ignored. For example, with ids
        /// ABC and ABCD the line ABCD1 is dropped because it starts with ABC, while XYZ is kept.
        /// </summary>
        public static IEnumerable<string> Filter(IEnumerable<string> input)
        {

            List<string> cArray = new List<string>();
            string[] availablePackages = GetSupportedPackage();
            foreach (string currentText in availablePackages)
            {
                if (currentText.Length == 3)
                {
                    cArray.Add(currentText);
                }
            }

            var result = new List<string>();
            foreach (string line in input)
            {
                bool isMatch = false;
                foreach (string matchToFind in cArray)
                {
                    if (line.StartsWith(matchToFind))
                    {
                        isMatch = true;
                    }
                }

                if (!isMatch)
                {
                    result.Add(line);
                }
            }

            return result;
        }

        /// <summary>
        /// Without a master plan these three members fall back to false, true and Install
        /// respectively.
        /// </summary>
        public bool UnusedPackageToCache => masterPlan?.UnusedPackageToCache ?? false;

        public bool UnusedFeatureToAbsent=> masterPlan?.UnusedFeatureToAbsent ?? true;

        public LaunchAction Launch => masterPlan?.Launch ?? LaunchAction.Install;

        /// <summary>
        /// When the master plan or its properties are absent, returns a new one-entry dictionary
        /// holding the plan model's country under DefaultCTR. Otherwise it adds that entry in place
        /// to the master plan's own dictionary, and only when the key is missing, so an existing
        /// value wins and the master plan sees the added key.
        /// </summary>
        public Dictionary<string, string> Properties
        {
            get
            {
                // may be null unless transition mode
                string DefaultCountry = "DefaultCTR"; 
                if (masterPlan?.Properties == null)
                {
                    Dictionary<string, string> result = new(1) { { DefaultCountry, this.planModel.Country } };
                    return result;
                }
                else
                {
                    if (!masterPlan.Properties.ContainsKey(DefaultCountry))
                    {
                        masterPlan.Properties.Add(DefaultCountry, this.planModel.Country);
                    }
                    return masterPlan.Properties;
                }
            }
        }

        /// <summary>
        /// Both fall back to false and an empty string when there is no master plan.
        /// </summary>
        public bool CalcIsUninstallAll => masterPlan?.CalcIsUninstallAll ?? false;

        public string VitalCtr => masterPlan?.VitalCtr ?? string.Empty;

        /// <summary>
        /// Collects the configured nuggets and the detection model's data and related packages,
        /// then builds the plan. The constructor computes features at once, so the detection data
        /// must already hold every supported package id.
        /// </summary>
        public static IPlanPackageAndFeatures ReadPlanModel(PlanModel model, Plan masterPlan)
        {
            BuildConfiguration config = ServiceProvider.DormerioServices.Configuration;
            List<ContentNugget> contentNuggets = ContentNugget.Read(config);
            Dictionary<string, PackageData> PackageData = ServiceProvider.DetectionModel.Data;
            Dictionary<string, RelatedPackageData> rmd = ServiceProvider.DetectionModel.RelatedPackages;

            PlanPbc pbc = new(model, contentNuggets, PackageData, rmd, masterPlan);

            return pbc;
        }

        /// <summary>
        /// Cuts at the last Path.DirectorySeparatorChar, dropping it and everything after. For
        /// example, C:\Apps\de\etc.msi gives C:\Apps\de, a trailing separator just drops that
        /// separator, and an empty string comes back empty.
        /// </summary>
        public static string RemoveAfterLastBackslash(string path)
        {
            // Findet den letzten Index eines Backslashes
            int lastIndex = path.LastIndexOf(Path.DirectorySeparatorChar);

            // Falls kein Backslash gefunden wurde, gib den gesamten String zurück
            if (lastIndex == -1)
            {
                return path;
            }

            // Andernfalls schneide den String bis zum letzten Backslash ab
            return path.Substring(0, lastIndex);
        }

        /// <summary>
        /// Splits a dotted feature name into country, section and element, and returns true when
        /// any part is non-empty. Empty parts are dropped first, so ".." yields no parts and
        /// returns false. More than three parts match no case, leaving all outputs empty and also
        /// returning false.
        /// </summary>
        public bool SplitFeature(string feature, out string country, out string section, out string element)
        {
            var d = LocalizationViewModel.CountriesExistingInDormerio;

            country = string.Empty;
            section = string.Empty;
            element = string.Empty;

            string[] strings = feature.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

            switch (strings.Length)
            {
                case 1:
                    country = string.Empty;
                    section = string.Empty;
                    element = strings[0];
                    break;
                case 2:
                    // With two parts, the first is a country only when every character is an
                    // uppercase letter: DE.Tools gives country DE and section Tools, while
                    // core.Tools or D1.Tools give a section and an element.
                    if (strings[0].All(char.IsUpper))
                    {
                        country = strings[0];
                        section = strings[1];
                        element = String.Empty;
                    }
                    else
                    {
                        country = string.Empty;
                        section = strings[0];
                        element = strings[1];
                    }

                    break;

                // With three parts the first is always taken as the country, whatever its case, so
                // it must pass the country check below.
                case 3:
                    country = strings[0];
                    section = strings[1];
                    element = strings[2];
                    break;
            }

            // Any non-empty country must be in the localization's country list; otherwise the
            // split throws instead of returning false, and CalculatePackageFeatures does not catch
            // this.
            if (country != string.Empty && !d.Contains(country))
            {
                throw new Exception(
                    "Inside a feature, if all letters before the first dot are uppercase, it must be a supported dormerio country.");
            }

            return country != string.Empty || section != string.Empty || element != string.Empty;
        }

        /// <summary>
        /// Reports through packageIdValid whether the package was detected at all, and returns true
        /// only when that package also has the feature. The &amp;&amp; keeps the second indexer
        /// from running for an unknown package.
        /// </summary>
        public bool ExistPackageIdFeatureNameInDetectionModelPackageData(string packageId, string featureName, out bool packageIdValid)
        {
            packageIdValid = this.packageData.ContainsKey(packageId);
            return packageIdValid && this.packageData[packageId].FeatureStates.ContainsKey(featureName);
        }

        /// <summary>
        /// For each supported package, keeps the detected features whose split parts match the plan
        /// model for the package's content region. It then appends the nugget's international
        /// features that the package has, skipping ones already chosen. Features whose split
        /// returns false are never matched, and a supported id absent from the nuggets or the
        /// detection data throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, List<FeatureId>> CalculatePackageFeatures()
        {
            Dictionary<string, List<FeatureId>> result = new();

            foreach (string packageId in GetSupportedPackage())
            {
                result.Add(packageId, new System.Collections.Generic.List<FeatureId>());

                string region = packageIdNuggets[packageId].ContentRegion;
                PackageData value = packageData[packageId];

                Dictionary<string, FeatureState>.KeyCollection f = value.FeatureStates.Keys;
                string[] list = f.ToArray();

                foreach (string feature in list)
                {
                    if (SplitFeature(feature, out string country, out string section, out string element))
                    {
                        if (this.planModel.Match(region, country, section, element))
                        {
                            result[packageId].Add((FeatureId)feature);
                        }
                    }
                }

                foreach (string feature in packageIdNuggets[packageId].International)
                {
                    if (this.ExistPackageIdFeatureNameInDetectionModelPackageData(packageId, feature, out bool _))
                    {
                        if (!result[packageId].Contains((FeatureId)feature))
                        {
                            result[packageId].Add((FeatureId)feature);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Starts from the master plan's feature sets, or an empty dictionary, and gives each
        /// supported package a set sized to its detected feature count. It then adds the
        /// precomputed features; the HashSet drops any already present from the master plan.
        /// </summary>
        public Dictionary<string, HashSet<string>> CalculateFeatures()
        {
            Dictionary<string, HashSet<string>> result = masterPlan?.CalculateFeatures() ?? new Dictionary<string, HashSet<string>>();
            foreach (string packageId in GetSupportedPackage())
            {
                if (!result.ContainsKey(packageId))
                {
                    int featureCount = this.packageData[packageId].FeatureStates.Keys.Count;
                    result.Add(packageId, new HashSet<string>(featureCount));
                }

                if (this.packageFeatures[packageId].Count > 0)
                {
                    foreach (string foundFeature in this.packageFeatures[packageId])
                    {
                        result[packageId].Add(foundFeature);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds install paths keyed by content region: region plus Ctr holds the region's MSI
        /// path from the plan model when one is set, and the bare region key holds its folder. Each
        /// region is handled once, by the first supported package in it, and regions already
        /// present in the master plan's result are kept unchanged.
        /// </summary>
        public Dictionary<string, string> CalculateInstallFolder()
        {
            Dictionary<string, string> result = masterPlan?.CalculateInstallFolder() ?? new Dictionary<string, string>();
            foreach (string packageId in GetSupportedPackage())
            {
                ContentNugget packageNugget = this.packageIdNuggets[packageId];

                // single package
                if (!result.ContainsKey(packageNugget.ContentRegion))
                {
                    string service4CtrPath, service4Folder, pathFolder;
                    // etc and lib share the etc MSI path, and aow and tex share the aow path. pcc,
                    // pea, prg and unknown regions get an empty string here and therefore no Ctr
                    // entry.
                    service4CtrPath = packageNugget.ContentRegion switch
                    {
                        "etc" => this.planModel.PathEtcMsi,
                        "lib" => this.planModel.PathEtcMsi,
                        "aow" => this.planModel.PathAowMsi,
                        "tex" => this.planModel.PathAowMsi,
                        "mod" => this.planModel.PathModMsi,
                        "std" => this.planModel.PathStdMsi,
                        _ => string.Empty,
                    };

                    if (!string.IsNullOrEmpty(service4CtrPath))
                    {
                        result.Add(packageNugget.ContentRegion + "Ctr", service4CtrPath);
                    }

                    // For the MSI-backed regions the folder is the MSI path without its file name,
                    // so etcCtr C:\Apps\de\etc.msi gives etc C:\Apps\de. pcc, pea and prg use
                    // PathPrgMsi as it is, and any other region maps to an empty string.
                    service4Folder = packageNugget.ContentRegion switch
                    {
                        // dedicated path for etc region is language specific
                        "etc" => RemoveAfterLastBackslash(service4CtrPath),
                        "lib" => RemoveAfterLastBackslash(service4CtrPath),
                        "aow" => RemoveAfterLastBackslash(service4CtrPath),
                        "tex" => RemoveAfterLastBackslash(service4CtrPath),
                        "mod" => RemoveAfterLastBackslash(service4CtrPath),
                        "std" => RemoveAfterLastBackslash(service4CtrPath),

                        // path for prg end pcc items is indepent from language
                        "pcc" => this.planModel.PathPrgMsi,
                        "pea" => this.planModel.PathPrgMsi,
                        "prg" => this.planModel.PathPrgMsi,

                        // for all other packages does not exist a dedicated path
                        _ => string.Empty,
                    };

                    pathFolder = service4Folder;

                    // Added even when the folder is empty, so later packages of the same region
                    // skip it.
                    result.Add(packageNugget.ContentRegion, pathFolder);
                }
            }

            return result;
        }

        /// <summary>
        /// Adds every package whose nugget has no option filter and whose precomputed list holds at
        /// least one feature other than LocationPrg. A package whose only feature is LocationPrg,
        /// or that has none, is left out. Ids absent from packageFeatures are skipped.
        /// </summary>
        public HashSet<string> CalculatePackageidAtAbsentDoPresent()
        {
            HashSet<string> result = masterPlan?.CalculatePackageidAtAbsentDoPresent() ?? new HashSet<string>();
            foreach (string packageId in this.packageIdNuggets.Keys)
            {
                // Section bundles not belongs to this algorithm
                if (this.packageIdNuggets[packageId].OptionFilter == OptionFilter.None)
                {
                    if (packageFeatures.ContainsKey(packageId) && packageFeatures[packageId].Count(f => f != (FeatureId)ViewModels.PathViewModel.LocationPrg) > 0)
                    {
                        result.Add(packageId);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Passes the master plan's set through unchanged and adds nothing for this package set.
        /// </summary>
        public HashSet<string> CalculatePackageidAtAbsentDoAbsent()
        {
            HashSet<string> result = masterPlan?.CalculatePackageidAtAbsentDoAbsent() ?? new HashSet<string>();
            return result;
        }

        /// <summary>
        /// Assigns a request state to each package whose nugget has no option filter, using the
        /// first rule that applies. A full uninstall or an Uninstall launch forces absence. Repair
        /// and Install give Repair or Present only when the package has chosen features, and None
        /// otherwise. Adding to the master plan's result throws ArgumentException if it already has
        /// that package.
        /// </summary>
        public Dictionary<string, RequestState> CalculatePackageidAtPresent()
        {
            Dictionary<string, RequestState> result = masterPlan?.CalculatePackageidAtPresent() ?? new Dictionary<string, RequestState>();
            foreach (string packageId in this.packageIdNuggets.Keys)
            {
                try
                {
                    DetectionModel detect = ServiceProvider.DetectionModel;
                    // Rebuilds the whole feature dictionary on every pass, and packageId must be
                    // one of its keys.
                    HashSet<string> features = this.CalculateFeatures()[packageId];
                    // The launch action comes from the plan model, not from the Launch property or
                    // the master plan.
                    var launch = this.planModel.InsRepMod;

                    // Section bundles not belongs to this algorithm
                    if (this.packageIdNuggets[packageId].OptionFilter == OptionFilter.None)
                    {
                        if (this.planModel.Uninstall == Uninstall.All)
                        {
                            result.Add(packageId, RequestState.ForceAbsent);
                        }
                        else if (launch == LaunchAction.Uninstall)
                        {
                            result.Add(packageId, RequestState.ForceAbsent);
                        }
                        else if (launch == LaunchAction.Repair)
                        {
                            if (this.packageFeatures.ContainsKey(packageId) && this.packageFeatures[packageId].Count > 0)
                            {
                                result.Add(packageId, RequestState.Repair);
                            }
                            else
                            {
                                result.Add(packageId, RequestState.None);
                            }
                        }
                        else if (launch == LaunchAction.Modify)
                        {
                            // Under Modify, packages marked LocalOrParallelPrg become Absent when
                            // that uninstall mode is chosen. Otherwise a package whose features
                            // the detection model reports as installed gets None, and the rest get
                            // Present when they have an entry in packageFeatures, even an empty
                            // one.
                            if (this.packageIdNuggets[packageId].LocalOrParallelPrg && (this.planModel.Uninstall == Uninstall.LocalOrParallelPrg))
                            {
                                result.Add(packageId, RequestState.Absent);
                            }
                            else if (detect.AreFeaturesInstalledForPackage(features, packageId, false))
                            {
                                result.Add(packageId, RequestState.None);
                            }
                            else
                            {
                                if (this.packageFeatures.ContainsKey(packageId))
                                {
                                    result.Add(packageId, RequestState.Present);
                                }
                                else
                                {
                                    result.Add(packageId, RequestState.None);
                                }
                            }
                        }
                        else if (launch == LaunchAction.Install)
                        {
                            if (this.packageFeatures.ContainsKey(packageId) && this.packageFeatures[packageId].Count > 0)
                            {
                                result.Add(packageId, RequestState.Present);
                            }
                            else
                            {
                                result.Add(packageId, RequestState.None);
                            }
                        }
                        else if (launch == LaunchAction.UpdateReplace)
                        {
                            // With a related MinorUpdate, Overwrite Never gives Present and any
                            // other mode gives Repair. A related package with any other operation
                            // gets no entry at all, while a package without a related package
                            // follows the Install rule.
                            if (this.relatedPackage.TryGetValue(packageId, out RelatedPackageData relatedPackageData))
                            {
                                if (relatedPackageData.Operation == RelatedOperation.MinorUpdate)
                                {
                                    if (packageIdNuggets[packageId].Overwrite == OverwriteMode.Never)
                                    {
                                        result.Add(packageId, RequestState.Present);
                                    }
                                    else
                                    {
                                        result.Add(packageId, RequestState.Repair);
                                    }
                                }
                            }
                            else
                            {
                                if (this.packageFeatures.ContainsKey(packageId) && this.packageFeatures[packageId].Count > 0)
                                {
                                    result.Add(packageId, RequestState.Present);
                                }
                                else
                                {
                                    result.Add(packageId, RequestState.None);
                                }
                            }
                        }
                        else
                        {
                            result.Add(packageId, RequestState.None);
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Falls back to an empty list without a master plan; opt is passed on unchanged.
        /// </summary>
        public List<string> CollectPackages(char opt) => masterPlan?.CollectPackages(opt) ?? new List<string>();

        /// <summary>
        /// Takes one package per content region and records its nugget's overwrite mode, starting
        /// from the master plan's result.
        /// </summary>
        public Dictionary<string, Dormerio.Enums.OverwriteMode> CalculateOverwrite()
        {
            Dictionary<string, OverwriteMode> result = masterPlan?.CalculateOverwrite() ?? new Dictionary<string, OverwriteMode>();

            // Regions already visited, so only the first package enumerated in a region can add an
            // entry.
            HashSet<string> prgRegion = new();

            // Regions holding any package with a related MinorUpdate; no package from such a
            // region gets an entry.
            HashSet<string> mustKeepRegions = new(
                this.packageIdNuggets.Keys
                .Where(packageId => this.relatedPackage.TryGetValue(packageId, out RelatedPackageData value) && (value.Operation == RelatedOperation.MinorUpdate))
                .Select(packageId => this.packageIdNuggets[packageId].ContentRegion));

            foreach (string packageId in this.packageIdNuggets.Keys)
            {
                ContentNugget ctn = packageIdNuggets[packageId];
                if (!prgRegion.Contains(ctn.ContentRegion))
                {
                    if (!mustKeepRegions.Contains(ctn.ContentRegion))
                    {
                        // LocalOrParallelPrg packages are also skipped when the plan model's Amd
                        // contains LocationPrg. Example: in region etc with packages A then B,
                        // neither related, A gets its Overwrite value and B gets none.
                        if (!ctn.LocalOrParallelPrg || !this.planModel.Amd.Contains("LocationPrg"))
                        {
                            result.Add(packageId, this.packageIdNuggets[packageId].Overwrite);
                        }
                    }

                    // Marked even when the package was skipped, so a skipped first package leaves
                    // its whole region without an entry.
                    prgRegion.Add(ctn.ContentRegion);
                }
            }

            return result;
        }

        /// <summary>
        /// This member and the next two delegate to the master plan, and return false or an empty
        /// list when there is none.
        /// </summary>
        public bool AddCountryInRegion(string packageId) => masterPlan?.AddCountryInRegion(packageId) ?? false;

        public bool IsApplyFeature(ApplyType test, string packageId)
        {
            return masterPlan?.IsApplyFeature(test, packageId) ?? false;
        }

        public List<string> RequestAbsenceForBundle()
        {
            return masterPlan?.RequestAbsenceForBundle() ?? new List<string>();
        }

        /// <summary>
        /// Indexes nuggets by each package id they list; an id listed by two nuggets makes Add
        /// throw ArgumentException.
        /// </summary>
        private static Dictionary<string, ContentNugget> SetupPackageNugget(List<ContentNugget> contentNuggets)
        {
            Dictionary<string, ContentNugget> packageIdNuggets = new();

            foreach (ContentNugget nugget in contentNuggets)
            {
                foreach (string packageId in nugget.PackageId)
                {
                    packageIdNuggets.Add(packageId, nugget);
                }
            }

            return packageIdNuggets;
        }
    }
}
