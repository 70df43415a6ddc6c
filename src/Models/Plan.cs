/*
 * Holds an installation plan as plain key/value sections plus one FeatureCountryOfRegion per
 * region. A plan is built either from an ini document (ReadIni, ReadIniFromText and
 * ReadIniFromDoc) or from a PlanModel (ReadPlanModel), and WriteIni writes it back. ReadKeyValues
 * turns Root keys into paths, region and overwrite regexes, the default country and flags, and
 * WriteIniRootValues writes them out again. Callers then prune regions against detection results,
 * apply request states per region trait, and use the Calculate methods to get per-package maps of
 * request states, features and overwrite modes. Setting RootUninstall also sets a static flag on
 * FeatureCountryOfRegion, so the last plan to set it decides that flag for every region object.
 */
namespace Dormerio.Models
{
    using Dormerio.Contracts;
    using Dormerio.Enums;
    using Dormerio.Helper;
    using Dormerio.ViewModels;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Nini.Ini;

    /// <summary>Residence for all data in structured form.</summary>
    public class Plan : IPlanPackageAndFeatures, IPlanItsAllNew
    {
        private string rootUninstall;
        /// <summary>
        /// Cached name of the temporary file; it is created on the first read of
        /// CalcFullNameOfTemporary and reused after that.
        /// </summary>
        private string tempFullName;
        /// <summary>
        /// Filled only by ReadPlanModel; ReadIniFromDoc does not read it, and it is written out by
        /// WriteItsAllNew but not by WriteIni.
        /// </summary>
        private readonly Dictionary<string, string> previousDormerio = new Dictionary<string, string>();
        private Dictionary<string, string> setup = new Dictionary<string, string>();
        private Dictionary<string, string> preparingDormerioForTheStart = new Dictionary<string, string>();
        private Dictionary<string, string> properties = new Dictionary<string, string>();
        /// <summary>
        /// Holds this preset value until a non-blank "VitalCtr" Root key replaces it in
        /// ReadKeyValues; WriteIniRootValues writes it back whenever it is not blank.
        /// </summary>
        private string vitalCtr = "deu";
        /// <summary>
        /// Lower-cased bundle ids collected in ReadPlanModel and handed out as they are by
        /// RequestAbsenceForBundle.
        /// </summary>
        private List<string> bundleForAbsent;
        /// <summary>
        /// Ids that CalculatePackageidAtAbsentDoPresent and CalculatePackageidAtPresent turn into
        /// "NFP."-prefixed package ids; ReadPlanModel replaces this set with the model's own set
        /// object.
        /// </summary>
        private HashSet<string> nfp;
        /// <summary>
        /// Request state that CalculatePackageidAtPresent gives to every "NFP." entry;
        /// ReadPlanModel derives it from the launch action.
        /// </summary>
        private RequestState nfpRequestState;
        /// <summary>
        /// Package ids returned by CalculatePackageidAtAbsentDoAbsent; ReadPlanModel copies them
        /// from the model.
        /// </summary>
        private HashSet<string> prqExclude;

        /// <summary>Initializes a new instance of the <see cref="Plan" />
        /// class.</summary>
        protected Plan()
        {
            this.RootDefaultCountry = string.Empty;
            this.RootUninstall = string.Empty;
            this.RootAmdLocationPrg = false;
            this.Collection = new Dictionary<string, FeatureCountryOfRegion>(StringComparer.OrdinalIgnoreCase);
            this.RootOverwriteOption = new Dictionary<Regex, OverwriteMode>();
            this.RootPath = new Dictionary<string, string>();
            this.RootRegion = new Dictionary<Regex, string>();
            this.UnusedPackageToCache = false;
            this.UnusedFeatureToAbsent = false;
            this.Launch = LaunchAction.Unknown;
            this.bundleForAbsent = new List<string>();
            this.nfp = new HashSet<string>();
            this.nfpRequestState = RequestState.None;
            this.prqExclude = new HashSet<string>();
        }

        /// <summary>
        /// Set when a "Modify" Root value contains 'P' or when ReadPlanModel sees a Modify launch;
        /// WriteIniRootValues writes it back as the letter 'P'.
        /// </summary>
        public bool UnusedPackageToCache { get; set; }

        /// <summary>
        /// Set when a "Modify" Root value contains 'F' or when ReadPlanModel sees a Modify launch;
        /// WriteIniRootValues writes it back as the letter 'F'.
        /// </summary>
        public bool UnusedFeatureToAbsent { get; set; }

        /// <summary>
        /// Parsed from the "Launch" Root key without regard to case; it stays Unknown when the text
        /// does not parse, and Unknown is never written back.
        /// </summary>
        public LaunchAction Launch { get; set; }

        /// <summary>
        /// Keyed by the text after "Path*" exactly as written, so "Path*PDat" gives the key "PDat";
        /// a later value for the same key replaces the earlier one.
        /// </summary>
        public Dictionary<string, string> RootPath { get; private set; }

        /// <summary>
        /// Maps each pattern to its region name. One region can own several patterns, for example
        /// "Region*Data" = "Lib.* Etc.*" adds two entries that both point to "Data".
        /// </summary>
        public Dictionary<Regex, string> RootRegion { get; private set; }

        /// <summary>
        /// Holds the first three characters of the "DefaultCountry" value after leading whitespace
        /// is trimmed.
        /// </summary>
        public string RootDefaultCountry { get; private set; }

        public string RootUninstall
        {
            get
            {
                return this.rootUninstall;
            }

            // Also updates the static FeatureCountryOfRegion.IsUninstallAll, so the flag follows
            // whichever plan assigned this property last.
            private set
            {
                this.rootUninstall = value;
                FeatureCountryOfRegion.IsUninstallAll = this.CalcIsUninstallAll;
            }
        }

        /// <summary>
        /// True unless the "LocationPrg" Root value is exactly "0"; it is written back as "1" or
        /// "0", and as YES/NO in the CurrentDormerio section.
        /// </summary>
        private bool RootAmdLocationPrg { get; set; }

        /// <summary>
        /// True for "ALL" in any casing, such as "all" or "All"; an empty or null value gives
        /// false.
        /// </summary>
        public bool CalcIsUninstallAll => string.Compare(this.RootUninstall, "ALL", StringComparison.InvariantCultureIgnoreCase) == 0;

        public Dictionary<string, FeatureCountryOfRegion> Collection { get; private set; }

        public Dictionary<Regex, OverwriteMode> RootOverwriteOption { get; private set; }

        public IReadOnlyDictionary<string, string> Setup => this.setup;

        public IReadOnlyDictionary<string, string> PreviousDormerio => this.previousDormerio;

        public Dictionary<string, string> PreparingDormerioForTheStart => this.preparingDormerioForTheStart;

        public Dictionary<string, string> Properties => this.properties;

        public string VitalCtr => this.vitalCtr;

        /// <summary>
        /// Resolves to "Its_All.New" inside the "PDat" path, or null when no "Path*PDat" key was
        /// read.
        /// </summary>
        public string CalcFullNameOfItsAllNew
        {
            get
            {
                if (this.RootPath.ContainsKey("PDat"))
                {
                    return Path.Combine(this.RootPath["PDat"], "Its_All.New");
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Path.GetTempFileName creates an empty file on disk, so the first read creates a file,
        /// and every later read returns that same name.
        /// </summary>
        public string CalcFullNameOfTemporary
        {
            get
            {
                if (string.IsNullOrEmpty(this.tempFullName))
                {
                    this.tempFullName = Path.GetTempFileName();
                }

                return this.tempFullName;
            }
        }

        public HashSet<string> PrqExclude => this.prqExclude;

        /// <summary>Read Plan from ini file.</summary>
        /// <param name="path" type="string">Full path or file name.</param>
        /// <returns>Data in structured form.</returns>
        public static Plan ReadIni(string path)
        {
            // Loads the file into an IniDocument and parses it through ReadIniFromDoc.
            var id = new IniDocument(path);
            return ReadIniFromDoc(id);
        }

        /// <summary>Read Plan from string given in parameter.</summary>
        /// <param name="text" type="string">Ini file text.</param>
        /// <returns>Data in structured form.</returns>
        public static Plan ReadIniFromText(string text)
        {
            // Wraps the text in a reader so the same IniDocument parsing is used as for files.
            var sr = new StringReader(text);
            var id = new IniDocument(sr);
            return ReadIniFromDoc(id);
        }

        /// <summary>Read Plan from IniDocument. Critial Errors may cause exceptions.</summary>
        /// <param name="id" type="IniDocument">Current document.</param>
        /// <returns>Data in structured form on success else null.</returns>
        public static Plan ReadIniFromDoc(IniDocument id)
        {
            // Returns null when there is no "Root" section, even if other sections were present.
            // Section names are matched exactly, including case. Collection sections are read only
            // when Root exists, and each "Collection_X" section becomes the region "X". Any text
            // after a second underscore is ignored, and two sections whose region names differ
            // only in case make Collection.Add throw.
            var result = new Plan();
            var namesections = ReadSections(id) ?? new string[0];
            if (namesections.Contains("Setup"))
            {
                result.setup = ReadKeyValuePairs("Setup", id);
            }

            if (namesections.Contains("PreparingDormerioForTheStart"))
            {
                result.preparingDormerioForTheStart = ReadKeyValuePairs("PreparingDormerioForTheStart", id);
            }

            if (namesections.Contains("Properties"))
            {
                result.properties = ReadKeyValuePairs("Properties", id);
            }

            if (namesections.Contains("Root"))
            {
                // Root keys are parsed into this plan before any collection section is read.
                var keyValues = ReadKeyValuePairs("Root", id);
                result.ReadKeyValues(keyValues);
                foreach (var section in namesections)
                {
                    // Only the part before the first underscore decides whether the section is a
                    // collection; every other section is skipped by the continue.
                    var nameSplit = section.Split('_');
                    switch (nameSplit[0])
                    {
                        case "Collection":
                            break;
                        default:
                            continue;
                    }

                    var fcr = new FeatureCountryOfRegion(nameSplit[1]);
                    fcr.ReadKeyValues(ReadKeyValuePairs(section, id));
                    result.Collection.Add(nameSplit[1], fcr);
                }

                return result;
            }

            return null;
        }

        public string WriteIni()
        {
            MemoryStream ms = new MemoryStream();
            StreamWriter outDocS = new StreamWriter(ms);

            IniWriter outDoc = new IniWriter(outDocS);
            if (this.setup.Count > 0)
            {
                outDoc.WriteSection("Setup");
                foreach (var key in this.setup.Keys)
                {
                    var value = this.setup[key];
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        outDoc.WriteKey(key, value);
                    }
                }
            }

            if (this.preparingDormerioForTheStart.Count > 0)
            {
                outDoc.WriteSection("PreparingDormerioForTheStart");
                foreach (var key in this.preparingDormerioForTheStart.Keys)
                {
                    var value = this.preparingDormerioForTheStart[key];
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        outDoc.WriteKey(key, value);
                    }
                }
            }

            if (this.properties.Count > 0)
            {
                outDoc.WriteSection("Properties");
                foreach (var key in this.properties.Keys)
                {
                    var value = this.properties[key];
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        outDoc.WriteKey(key, value);
                    }
                }
            }

            this.WriteIniRootValues(outDoc);
            foreach (var region in this.Collection.Keys)
            {
                var fcr = this.Collection[region];
                fcr.WriteKeyValues(outDoc);
            }

            // Flushing first pushes the buffered text into the memory stream; without this the
            // bytes read next would be incomplete.
            outDoc.Flush();
            string outputData = Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
            // Closing the writer also closes the memory stream, which is why its contents are
            // copied out before this call.
            outDoc.Close();

            return outputData;
        }

        /// <summary>Create the plan from the common control structure.</summary>
        /// <param name="pm" type="PlanModel">Reference to plan model.</param>
        /// <returns>Data in structured form.</returns>
        public static Plan ReadPlanModel(PlanModel pm)
        {
            // Builds a complete plan from the UI model by feeding generated key/value dictionaries
            // through the same ReadKeyValues used for ini Root sections. Because ReadKeyValues
            // adds regexes on every call, the region and overwrite patterns from the branches
            // below accumulate in the plan. The resulting ini text is written to the verbose log
            // before the plan is returned.
            var res = new Plan();
            res.setup = new Dictionary<string, string>() { { "Type", pm.IanType } };
            switch (pm.InsRepMod)
            {
                case LaunchAction.Modify:
                    res.UnusedFeatureToAbsent = true;
                    res.UnusedPackageToCache = true;
                    break;
                default:
                    res.UnusedFeatureToAbsent = false;
                    res.UnusedPackageToCache = false;
                    break;
            }

            // A positive value writes "YES", zero writes "NO", and a negative value leaves the
            // "WithCopy" key out entirely.
            if (pm.IanTypeUgrCopy > 0)
            {
                res.setup.Add("WithCopy", "YES");
            }
            else if (pm.IanTypeUgrCopy == 0)
            {
                res.setup.Add("WithCopy", "NO");
            }

            var key = "Upgrade";
            if (pm.IanPreviousDormerio != null && pm.IanPreviousDormerio.ContainsKey(key))
            {
                res.setup.Add(key, pm.IanPreviousDormerio[key]);
            }

            res.preparingDormerioForTheStart = new Dictionary<string, string>();
            if (pm.IanPreparingBeta > 0)
            {
                res.preparingDormerioForTheStart.Add("Beta", "Beta");
            }

            if (pm.IanPreparingNetId.Length > 0)
            {
                res.preparingDormerioForTheStart.Add("NetId", pm.IanPreparingNetId);
            }

            if (!string.IsNullOrWhiteSpace(pm.IanIncludeSetupSchedTasks))
            {
                res.preparingDormerioForTheStart.Add("IncludeSetupSchedTasks", pm.IanIncludeSetupSchedTasks);
            }

            // Model overwrite entries are joined with spaces into one value, for example two
            // entries "a" and "b" become "a b".
            if (pm.Overwrite.Count > 0)
            {
                var value = string.Join(" ", pm.Overwrite);
                res.preparingDormerioForTheStart.Add("Overwrite", value);
            }

            foreach (var item in pm.IanPreviousDormerio ?? new Dictionary<string, string>())
            {
                res.previousDormerio.Add(item.Key, item.Value);
            }

            res.properties = new Dictionary<string, string>();
            // With LocationPrg the Aow, Mod, Data and Prg regions receive patterns and "Mod.*" is
            // always overwritten. The empty OverwriteOptionNOM adds no pattern, because
            // ReadKeyValues skips empty items.
            if (pm.Amd.Contains("LocationPrg"))
            {
                var lpDict = new Dictionary<string, string>()
                {
                    { "OverwriteOptionAOM", "Lib.* Etc.* Aow.* Tex.* Pea.* Pcc.* Mod.*" },
                    { "OverwriteOptionNOM", string.Empty },
                    { "Region*Aow", "Aow.* Tex.*" },
                    { "Region*Mod", "Mod.*" },
                    { "Region*Data", "Lib.* Etc.*" },
                    { "Region*Prg", "Prg.* Hlp.* Pcc.* Pea.*" },
                    { "LocationPrg", "1" },
                };
                res.ReadKeyValues(lpDict);
            }
            else
            {
                // Without LocationPrg, the "Mod.*" pattern joins the always-overwrite list only
                // when the model has overwrite entries.
                var m1 = pm.Overwrite.Count > 0 ? " Mod.*" : string.Empty;
                var stdDict = new Dictionary<string, string>()
                {
                    { "OverwriteOptionAOM", "Lib.* Etc.* Aow.* Tex.* Pcc.* Pea.*" + m1 },
                    { "Region*Net", "Aow.* Tex.* Mod.*" },
                    { "Region*Data", "Lib.* Etc.*" },
                    { "Region*Prg", "Prg.* Hlp.* Pcc.* Pea.*" },
                };
                res.ReadKeyValues(stdDict);
            }

            // A null or blank DefaultCountry or Uninstall value is ignored by IfKeyInDictDo, so
            // Uninstall stays empty here. Path values, however, are stored even when they are
            // empty. A country shorter than three characters after trimming makes Substring throw.
            var sectDict = new Dictionary<string, string>()
            {
                { "DefaultCountry", pm.Country },
                { "Path*Net", pm.PathStdMsi },
                { "Path*Aow", pm.PathAowMsi },
                { "Path*Mod", pm.PathModMsi },
                { "Path*Data", pm.PathEtcMsi },
                { "Path*Prg", pm.PathPrgMsi },
                { "Path*NetInDormerio", pm.PathForContentOfNetManagerXml },
                { "Uninstall", string.Empty },
                { "Path*PDat", pm.PathItsAllNew },
            };
            res.ReadKeyValues(sectDict);
            if (pm.Prq.Count > 0)
            {
                // The prerequisite countries go into a special region keyed by PrerequisitePrefix, which
                // the exclusion and detection methods below skip.
                var c = new Dictionary<string, string>() { { "Country", string.Join(" ", pm.Prq) } };
                var g = new FeatureCountryOfRegion(DetectionModel.PrerequisitePrefix);
                g.ReadKeyValues(c);
                res.Collection.Add(DetectionModel.PrerequisitePrefix, g);
            }

            // The bundle id is lower-cased for the absence list but kept in its original case
            // under "BundleId" in PreviousDormerio.
            if (!string.IsNullOrEmpty(pm.BundlePreviousDormerio))
            {
                res.bundleForAbsent.Add(pm.BundlePreviousDormerio.ToLowerInvariant());
                res.previousDormerio.Add("BundleId", pm.BundlePreviousDormerio);
            }

            if (!string.IsNullOrEmpty(pm.BundleForUpdate))
            {
                res.bundleForAbsent.Add(pm.BundleForUpdate.ToLowerInvariant());
            }

            res.nfp = pm.Nfp;
            // With NFP ids present, Install, Repair, Modify and UpdateReplace request them Present
            // and any other launch action requests None; with no ids the state is Absent.
            if (res.nfp.Count > 0)
            {
                switch (pm.InsRepMod)
                {
                    case LaunchAction.Install:
                        res.nfpRequestState = RequestState.Present;
                        break;
                    case LaunchAction.Repair:
                        res.nfpRequestState = RequestState.Present;
                        break;
                    case LaunchAction.Modify:
                        res.nfpRequestState = RequestState.Present;
                        break;
                    case LaunchAction.UpdateReplace:
                        res.nfpRequestState = RequestState.Present;
                        break;
                    default:
                        res.nfpRequestState = RequestState.None;
                        break;
                }
            }
            else
            {
                res.nfpRequestState = RequestState.Absent;
            }

            foreach (var item in pm.PrqExclude)
            {
                res.prqExclude.Add(item);
            }

            // The serialized text is used here only for the verbose log entry.
            var msg = res.WriteIni();

            ServiceProvider.ILoggingService.Log(LogLevel.Verbose, msg);

            return res;
        }

        /// <summary>Remove feature select to write which is not detected for this region.</summary>
        /// <param name="dm" type="DetectionModel">Detection model.</param>
        /// <param name="skipCtr" type="bool">Parameter to exempt removing ctr.</param>
        public void RemoveFeatureWithNoDetectionFromCollections(DetectionModel dm, bool skipCtr = false)
        {
            // Each region except the prerequisite and NetFx entries is matched to the first
            // detected package whose name starts with the region name, ignoring case. The region
            // then receives that package's feature names through RemoveBlindKeys, and its result
            // is logged. Unless skipCtr is set, a region left with no default or general features
            // is given Country "Empty" when the package has no feature starting with "Ctr".
            // Regions that have no matching package are left untouched.
            var loggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
            var regions = this.Collection.Keys;
            foreach (var region in regions)
            {
                if (region == DetectionModel.PrerequisitePrefix || region == DetectionModel.NetFxPrefix)
                {
                    continue;
                }

                var package = dm.DataRef.All.FirstOrDefault(p => p.Name.StartsWith(region, StringComparison.InvariantCultureIgnoreCase));
                if (package != null)
                {
                    var calcNames = package.FeatureStates.Keys.ToArray();
                    if (this.Collection.ContainsKey(region))
                    {
                        var refRemove = this.Collection[region].RemoveBlindKeys(calcNames);
                        loggingService.Log(LogLevel.Verbose, "Removed " + refRemove + " from " + region + ".");
                        if (!skipCtr)
                        {
                            if (this.Collection[region].DefaultFeat.Count + this.Collection[region].GeneralFeat.Count == 0 &&
                                !calcNames.Any(p => p.StartsWith("Ctr")))
                            {
                                var c = new Dictionary<string, string>() { { "Country", "Empty" } };
                                this.Collection[region].ReadKeyValues(c);
                                loggingService.Log(LogLevel.Verbose, "Removed Country from " + region + ".");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Exclude all regions without countries and features from removing the cache and from absent handling.</summary>
        public void ExcludeCollectionsForWhichNoCountriesAndFeaturesAreSet()
        {
            // A region qualifies only when its first country is blank and it has neither default
            // nor general features. Clearing AvoidFromCache and AtAbsent keeps its packages out of
            // CollectPackages for 'C' and 'A', and therefore out of
            // CalculatePackageidAtAbsentDoPresent. A region with an empty Country list does not
            // qualify.
            var loggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
            foreach (var region in this.Collection.Keys)
            {
                if (region == DetectionModel.PrerequisitePrefix || region == DetectionModel.NetFxPrefix)
                {
                    continue;
                }

                if (this.Collection[region].Country.Count > 0 && string.IsNullOrWhiteSpace(this.Collection[region].Country.First()))
                {
                    if (this.Collection[region].DefaultFeat.Count == 0 &&
                        this.Collection[region].GeneralFeat.Count == 0)
                    {
                        this.Collection[region].AvoidFromCache = false;
                        this.Collection[region].AtAbsent = false;
                        loggingService.Log(LogLevel.Verbose, "Dormerio.Models.Plan.ExcludeCollectionsForWhichNoCountriesAndFeaturesAreSet:" +
                            "Detected no countries no feature requests are set for " + region);
                    }
                }
            }
        }

        /// <summary>
        /// Every region except the prerequisite and NetFx entries that has no default or general
        /// features gets its installation operations set to None, whatever countries it lists. The
        /// messages are collected and logged once at the end, and only if a logging service is
        /// available.
        /// </summary>
        public void ExcludeCollectionsForWhichNoFeaturesAreSet()
        {
            var sb = new StringBuilder();
            foreach (var region in this.Collection.Keys)
            {
                if (region == DetectionModel.PrerequisitePrefix || region == DetectionModel.NetFxPrefix)
                {
                    continue;
                }

                if (this.Collection[region].DefaultFeat.Count == 0 &&
                    this.Collection[region].GeneralFeat.Count == 0)
                {
                    this.Collection[region].SetInstallationOperationsToNone();
                    var clist = string.Join(" ", this.Collection[region].Country);
                    sb.AppendLine("Dormerio.Models.Plan.ExcludeCollectionsForWhichNoFeaturesAreSet:" +
                        "Detected no feature requests are set for " + region + " despite " + clist + ".");
                }
            }

            if (sb.Length > 0)
            {
                // ErrorAction.Null allows a missing logging service, so the null-conditional call
                // simply skips logging in that case.
                var loggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);
                loggingService?.Log(LogLevel.Verbose, sb.ToString());
            }
        }

        /// <summary>Convert from product parts to output after deployment.</summary>
        /// <param name="ct" type="ConversionType">Type of conversion.</param>
        /// <param name="part" type="string">Region or country part.</param>
        /// <param name="country" type="string">Counry part or not required.</param>
        /// <returns>Formatted string.</returns>
        public static string ConvertFromRegionCountry(ConversionType ct, string part, string country)
        {
            // Both parts are normalized to a capital first letter followed by lower case. For
            // example, FeatureId with "abc" and "XYZ" gives "Abc.Xyz", while PackageId lower-cases
            // the region and gives "abcXyz". An empty part or country throws at index 0.
            switch (ct)
            {
                case ConversionType.FeatureId:
                    return char.ToUpper(part[0]).ToString() + part.Substring(1).ToLower() + "." +
                        char.ToUpper(country[0]).ToString() + country.Substring(1).ToLower();
                case ConversionType.PackageId:
                    return part.ToLower() + char.ToUpper(country[0]).ToString() + country.Substring(1).ToLower();
                default:
                    throw new ArgumentException("Unknown conversion type.");
            }
        }

        /// <summary>Split a package or feature id into region and country.</summary>
        /// <param name="ct" type="ConversionType">Type of conversion.</param>
        /// <param name="input" type="string">String that must be parsed.</param>
        /// <param name="region" type="string">Corresponding region from input.</param>
        /// <param name="country" type="string">Corresponding country from input.</param>
        /// <returns>true if search token were found.</returns>
        public static bool ConvertToRegionCountry(ConversionType ct, string input, out string region, out string country)
        {
            // Only the length is checked. A FeatureId must have 7 characters, and "Abc.Xyz" gives
            // "Abc" and "Xyz" without looking at the separator. A PackageId must have 6
            // characters, and "abcxyz" gives "abc" and "xyz". Any other length or type sets both
            // outputs to empty and returns false. Case is kept as it was in the input.
            switch (ct)
            {
                case ConversionType.FeatureId:
                    if (input.Length != 7)
                    {
                        ct = ConversionType.Whatever;
                    }

                    break;
                case ConversionType.PackageId:
                    if (input.Length != 6)
                    {
                        ct = ConversionType.Whatever;
                    }

                    break;
            }

            switch (ct)
            {
                case ConversionType.FeatureId:
                    region = input.Substring(0, 3);
                    country = input.Substring(4, 3);
                    break;
                case ConversionType.PackageId:
                    region = input.Substring(0, 3);
                    country = input.Substring(3, 3);
                    break;
                default:
                    region = string.Empty;
                    country = string.Empty;
                    break;
            }

            return region != string.Empty && country != string.Empty;
        }

        /// <summary>Write variables out for ItsAllNew to given stream.</summary>
        /// <param name="sw" type="TextWriter">Writer to output.</param>
        /// <param name="loggingService" type="Dormerio.Contracts.ILoggingService">Logging service.</param>
        public void WriteItsAllNew(TextWriter sw, ILoggingService loggingService)
        {
            // Unlike WriteIni, this writes every entry, including those with blank values, and
            // adds PreviousDormerio and CurrentDormerio sections. Each line is echoed to the log
            // at Standard level with an "ItsAllNew:" prefix.
            string w;
            if (this.setup != null)
            {
                w = "[Setup]";
                sw.WriteLine(w);
                loggingService?.Log(LogLevel.Standard, "ItsAllNew:" + w);
                foreach (var s in this.setup)
                {
                    w = s.Key + "=" + s.Value;
                    sw.WriteLine(w);
                    loggingService?.Log(LogLevel.Standard, "ItsAllNew:" + w);
                }
            }

            if (this.preparingDormerioForTheStart != null)
            {
                w = "[PreparingDormerioForTheStart]";
                sw.WriteLine(w);
                loggingService?.Log(LogLevel.Standard, "ItsAllNew:" + w);
                foreach (var p in this.preparingDormerioForTheStart)
                {
                    w = p.Key + "=" + p.Value;
                    sw.WriteLine(w);
                    loggingService?.Log(LogLevel.Standard, "ItsAllNew:" + w);
                }
            }

            if (this.previousDormerio != null)
            {
                w = "[PreviousDormerio]";
                sw.WriteLine(w);
                loggingService?.Log(LogLevel.Standard, "ItsAllNew:" + w);
                foreach (var p in this.previousDormerio)
                {
                    w = p.Key + "=" + p.Value;
                    sw.WriteLine(w);
                    loggingService?.Log(LogLevel.Standard, "ItsAllNew:" + w);
                }
            }

            // Throws when no EngineModel is registered, and throws KeyNotFoundException when the
            // NetInDormerio or PDat path is missing.
            var current = this.NewCurrentDormerioForItsAllNew();
            if (current != null)
            {
                w = "[CurrentDormerio]";
                sw.WriteLine(w);
                loggingService?.Log(LogLevel.Standard, "ItsAllNew:" + w);
                foreach (var c in current)
                {
                    w = c.Key + "=" + c.Value;
                    sw.WriteLine(w);
                    loggingService?.Log(LogLevel.Standard, "ItsAllNew:" + w);
                }
            }
        }

        /// <summary>
        /// Combines the package ids of regions marked AtAbsent with one "NFP."-prefixed id per NFP
        /// entry. The set ignores case, so ids that differ only in casing are kept once.
        /// </summary>
        public HashSet<string> CalculatePackageidAtAbsentDoPresent()
        {
            HashSet<string> res = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = this.CollectPackages('A');
            foreach (var item in list)
            {
                res.Add(item);
            }

            foreach (var item in this.nfp)
            {
                res.Add("NFP." + item);
            }

            return res;
        }

        /// <summary>
        /// Returns a new case-insensitive copy, so changes to the result do not affect the plan.
        /// </summary>
        public HashSet<string> CalculatePackageidAtAbsentDoAbsent()
        {
            var res = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in this.prqExclude)
            {
                res.Add(item);
            }

            return res;
        }

        /// <summary>
        /// Maps each region's package ids to that region's AtPresent state, and each NFP id to the
        /// shared NFP state. Dictionary.Add throws if the same id, compared without case, appears
        /// twice.
        /// </summary>
        public Dictionary<string, RequestState> CalculatePackageidAtPresent()
        {
            Dictionary<string, RequestState> res = new Dictionary<string, RequestState>(StringComparer.OrdinalIgnoreCase);
            foreach (var fcr in this.Collection.Values)
            {
                foreach (var item in fcr.PackageIds)
                {
                    res.Add(item, fcr.AtPresent);
                }
            }

            foreach (var item in this.nfp)
            {
                res.Add("NFP." + item, this.nfpRequestState);
            }

            return res;
        }

        /// <summary>
        /// Builds and returns a new empty dictionary on every call.
        /// </summary>
        public Dictionary<string, string> CalculateInstallFolder()
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            return res;
        }

        /// <summary>Collects the packages by option.</summary>
        /// <param name="opt">The opt.</param>
        /// <returns>
        ///   <para>All Package names which are see in <paramref
        /// name="opt" />'.</para>
        /// </returns>
        public List<string> CollectPackages(char opt)
        {
            // 'A' selects regions with AtAbsent set and 'C' selects regions with AvoidFromCache
            // set. Any other character selects every region and logs an error when logging is
            // available. Package ids are added in region order and are not de-duplicated.
            var loggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);
            var res = new List<string>();
            foreach (var fcr in this.Collection.Values)
            {
                var useit = false;
                switch (opt)
                {
                    case 'A':
                        useit = fcr.AtAbsent;
                        break;
                    case 'C':
                        useit = fcr.AvoidFromCache;
                        break;
                    default:
                        useit = true;
                        if (loggingService != null)
                        {
                            loggingService.Log(LogLevel.Error, "Wrong parameter for Dormerio.Models.Plan.CollectPackages:" + opt.ToString());
                        }

                        break;
                }

                if (useit)
                {
                    foreach (var item in fcr.PackageIds)
                    {
                        res.Add(item);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Regions named Prg, Pcc or Pea are skipped. For every other package-country id, the first
        /// matching pattern found while enumerating RootOverwriteOption decides the mode, and ids
        /// that match no pattern are left out. The patterns are not anchored, so "Mod.*" matches
        /// any id that contains "Mod" in any casing.
        /// </summary>
        public Dictionary<string, OverwriteMode> CalculateOverwrite()
        {
            Dictionary<string, OverwriteMode> res = new Dictionary<string, OverwriteMode>();
            foreach (var region in this.Collection.Keys)
            {
                if (string.Compare(region, "Prg", StringComparison.CurrentCultureIgnoreCase) == 0 ||
                    string.Compare(region, "Pcc", StringComparison.CurrentCultureIgnoreCase) == 0 ||
                    string.Compare(region, "Pea", StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    continue;
                }

                var itemregion = this.Collection[region];
                foreach (var item in itemregion.PackageCountryId)
                {
                    foreach (var rv in this.RootOverwriteOption.Keys)
                    {
                        if (rv.IsMatch(item))
                        {
                            res.Add(item, this.RootOverwriteOption[rv]);
                            break;
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Every package-country id of a region gets true when that region requests
        /// PathViewModel.LocationPrg as a general or default feature. Prerequisite and NetFx
        /// regions are included here as well.
        /// </summary>
        public Dictionary<string, bool> CalculateAllowRemoveFiles()
        {
            Dictionary<string, bool> res = new Dictionary<string, bool>();
            foreach (var item in this.Collection)
            {
                var sw = item.Value.GeneralFeat.Contains(PathViewModel.LocationPrg) || item.Value.DefaultFeat.Contains(PathViewModel.LocationPrg);
                foreach (var item2 in item.Value.PackageCountryId)
                {
                    res.Add(item2, sw);
                }
            }

            return res;
        }

        /// <summary>
        /// The id must parse as a six-character package id, and the region lookup ignores case
        /// because of Collection's comparer.
        /// </summary>
        public bool IsApplyFeature(ApplyType test, string packageId)
        {
            if (ConvertToRegionCountry(ConversionType.PackageId, packageId, out var region, out _))
            {
                return this.Collection.ContainsKey(region) && this.Collection[region].ApplyFeature == test;
            }

            return false;
        }

        /// <summary>Adds the country in region. Returns true if address packageId
        /// is part of collection.</summary>
        /// <param name="packageId" type="string">Identification for package and
        /// collection.</param>
        /// <returns>Information if something changed.</returns>
        public bool AddCountryInRegion(string packageId)
        {
            // Returns true only when the country was actually added. An id that does not parse
            // returns false, and a country already listed in any casing also returns false. A
            // parsed region that is not in Collection throws KeyNotFoundException.
            if (ConvertToRegionCountry(ConversionType.PackageId, packageId, out var region, out var country))
            {
                bool found = this.Collection[region].Country.Any(i => string.Compare(country, i, StringComparison.InvariantCultureIgnoreCase) == 0);
                if (!found)
                {
                    this.Collection[region].Country.Add(country);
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
        /// IsRegionInTrait runs only after the two special prefixes are excluded, because it throws
        /// for any region name it does not know.
        /// </summary>
        public void ApplyRequestToRegion(RegionTraits trait, RequestState requestState)
        {
            foreach (var current in this.Collection)
            {
                if (current.Key != DetectionModel.PrerequisitePrefix && current.Key != DetectionModel.NetFxPrefix && this.IsRegionInTrait(current.Key, trait))
                {
                    // Every removing state clears AtAbsent; only Present keeps the region
                    // in absent handling. Any other state leaves the region unchanged.
                    switch (requestState)
                    {
                        case RequestState.None:
                            current.Value.AtPresent = requestState;
                            current.Value.AtAbsent = false;
                            break;
                        case RequestState.ForceAbsent:
                            current.Value.AtPresent = RequestState.Absent;
                            current.Value.AtAbsent = false;
                            break;
                        case RequestState.Absent:
                            current.Value.AtPresent = RequestState.Absent;
                            current.Value.AtAbsent = false;
                            break;
                        case RequestState.Cache:
                            current.Value.AtPresent = RequestState.Absent;
                            current.Value.AtAbsent = false;
                            break;
                        case RequestState.Present:
                            current.Value.AtPresent = RequestState.Present;
                            current.Value.AtAbsent = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the plan's own list rather than a copy, so changes made by a caller change the
        /// plan.
        /// </summary>
        public List<string> RequestAbsenceForBundle()
        {
            return this.bundleForAbsent;
        }

        /// <summary>Fetch content of ini file. Critial Errors may cause exceptions.</summary>
        /// <param name="keyValue" type="Dictionary&lt;string, string&gt;">Request keys and values.</param>
        protected void ReadKeyValues(Dictionary<string, string> keyValue)
        {
            // Scalar keys are found without regard to case, and blank values are skipped by
            // IfKeyInDictDo. "LocationPrg" is true for any value other than "0". "Modify" checks
            // for uppercase letters: "FP" sets both flags, "P" sets only the cache flag, and "f"
            // sets neither. When a "Modify" key is present it replaces both flags.
            Plan.IfKeyInDictDo("DefaultCountry", keyValue, (v) => this.RootDefaultCountry = v.TrimStart().Substring(0, 3));
            Plan.IfKeyInDictDo("Uninstall", keyValue, (v) => this.RootUninstall = v);
            Plan.IfKeyInDictDo("LocationPrg", keyValue, (v) => this.RootAmdLocationPrg = v != "0");
            Plan.IfKeyInDictDo("Launch", keyValue, (v) =>
            {
                this.Launch = Enum.TryParse(v, true, out LaunchAction la) ? la : LaunchAction.Unknown;
            });
            Plan.IfKeyInDictDo("VitalCtr", keyValue, (v) => this.vitalCtr = v);
            Plan.IfKeyInDictDo("Modify", keyValue, (v) =>
            {
                this.UnusedFeatureToAbsent = v.Contains('F');
                this.UnusedPackageToCache = v.Contains('P');
            });
            var token = "Path*";
            foreach (var current in keyValue.Keys)
            {
                // The "Path*" prefix ignores case while the suffix keeps its spelling, so
                // "path*PDat" and "Path*PDat" both set the key "PDat".
                if (current.StartsWith(token, StringComparison.InvariantCultureIgnoreCase))
                {
                    var objectName = current.Substring(token.Length);
                    // A new key is added; a key already present has its path replaced.
                    if (!this.RootPath.ContainsKey(objectName))
                    {
                        this.RootPath.Add(objectName, keyValue[current]);
                    }
                    else
                    {
                        this.RootPath[objectName] = keyValue[current];
                    }
                }
            }

            token = "Region*";
            foreach (var current in keyValue.Keys)
            {
                if (current.StartsWith(token, StringComparison.InvariantCultureIgnoreCase))
                {
                    var regex = current.Substring(token.Length);
                    // Each space-separated item becomes a case-insensitive pattern for this
                    // region, and an invalid pattern throws ArgumentException. Unlike the
                    // overwrite options below, empty items are not skipped, so a doubled space
                    // yields an empty pattern, which matches any input.
                    foreach (var item in keyValue[current].Split(' '))
                    {
                        var r1 = new Regex(item, RegexOptions.IgnoreCase);
                        this.RootRegion.Add(r1, regex);
                    }
                }
            }

            // Patterns are added on each call and never replaced, so calling this method twice
            // with the same value registers the patterns twice.
            token = "OverwriteOptionAOM";
            if (keyValue.ContainsKey(token))
            {
                foreach (var item in keyValue[token].Split(' '))
                {
                    if (item.Length > 0)
                    {
                        var r1 = new Regex(item, RegexOptions.IgnoreCase);
                        this.RootOverwriteOption.Add(r1, OverwriteMode.Always);
                    }
                }
            }

            token = "OverwriteOptionNOM";
            if (keyValue.ContainsKey(token))
            {
                foreach (var item in keyValue[token].Split(' '))
                {
                    if (item.Length > 0)
                    {
                        var r1 = new Regex(item, RegexOptions.IgnoreCase);
                        this.RootOverwriteOption.Add(r1, OverwriteMode.Never);
                    }
                }
            }
        }

        /// <summary>Write all Root specific ini file entries.</summary>
        /// <param name="output" type="IniWriter">Object for writing ini entries.</param>
        protected void WriteIniRootValues(IniWriter output)
        {
            // Keys are written indented two columns deeper than the section header, and the
            // writer's indentation is restored at the end. Region names come from both the
            // RootPath keys and the RootRegion values, so each name's "Path*" and "Region*" lines
            // are written next to each other. Patterns are written with Regex.ToString, which
            // gives back the pattern text that ReadKeyValues parses again.
            var sectionName = "Root";
            var indentation = output.Indentation;

            output.WriteSection(sectionName);
            output.Indentation = indentation + 2;

            if (!string.IsNullOrWhiteSpace(this.RootDefaultCountry))
            {
                output.WriteKey("DefaultCountry", this.RootDefaultCountry);
            }

            if (!string.IsNullOrWhiteSpace(this.VitalCtr))
            {
                output.WriteKey("VitalCtr", this.VitalCtr);
            }

            output.WriteKey("LocationPrg", this.RootAmdLocationPrg ? "1" : "0");

            HashSet<string> setAdd = new HashSet<string>();
            foreach (var rp in this.RootPath.Keys)
            {
                setAdd.Add(rp);
            }

            foreach (var rp in this.RootRegion.Keys)
            {
                setAdd.Add(this.RootRegion[rp]);
            }

            foreach (var sa in setAdd)
            {
                if (this.RootPath.Keys.Contains(sa))
                {
                    if (!string.IsNullOrWhiteSpace(this.RootPath[sa]))
                    {
                        output.WriteKey("Path*" + sa, this.RootPath[sa]);
                    }
                }

                var li = new List<string>();
                foreach (var rr in this.RootRegion.Keys)
                {
                    if (this.RootRegion[rr] == sa)
                    {
                        li.Add(rr.ToString());
                    }
                }

                if (li.Count > 0)
                {
                    output.WriteKey("Region*" + sa, string.Join(" ", li));
                }
            }

            var nomDict = new StringBuilder();
            var aomDict = new StringBuilder();
            foreach (var item in this.RootOverwriteOption.Keys)
            {
                switch (this.RootOverwriteOption[item])
                {
                    // Default entries are not written. Never patterns are collected into
                    // OverwriteOptionNOM and Always patterns into OverwriteOptionAOM, each
                    // separated by single spaces.
                    case OverwriteMode.Default:
                        continue;
                    case OverwriteMode.Always:
                        if (aomDict.Length > 0)
                        {
                            aomDict.Append(' ');
                        }

                        aomDict.Append(item.ToString());
                        continue;
                    case OverwriteMode.Never:
                        if (nomDict.Length > 0)
                        {
                            nomDict.Append(' ');
                        }

                        nomDict.Append(item.ToString());
                        continue;
                }
            }

            if (nomDict.Length > 0)
            {
                output.WriteKey("OverwriteOptionNOM", nomDict.ToString());
            }

            if (aomDict.Length > 0)
            {
                output.WriteKey("OverwriteOptionAOM", aomDict.ToString());
            }

            if (this.Launch != LaunchAction.Unknown)
            {
                output.WriteKey("Launch", this.Launch.ToString());
            }

            // Produces "F", "P", "FP" or an empty string; ReadKeyValues reads these letters back
            // into the two flags.
            var inmod = (this.UnusedFeatureToAbsent ? "F" : string.Empty) + (this.UnusedPackageToCache ? "P" : string.Empty);
            if (!string.IsNullOrWhiteSpace(inmod))
            {
                output.WriteKey("Modify", inmod);
            }

            if (!string.IsNullOrWhiteSpace(this.RootUninstall))
            {
                output.WriteKey("Uninstall", this.RootUninstall);
            }

            output.Indentation = indentation;
        }

        /// <summary>Values describing the current installation to write in its_all.new.</summary>
        /// <returns>Keys and values for the current section.</returns>
        private Dictionary<string, string> NewCurrentDormerioForItsAllNew()
        {
            // Build tag, version and name are copied from the engine's string variables, and the
            // LocationPrg flag is written as YES/NO here instead of the 1/0 used in the ini.
            var res = new Dictionary<string, string>(5);

            var em = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
            if (em != null)
            {
                res.Add("tag", em.Engine.StringVariables["BuildTag"]);
                res.Add("version", em.Engine.StringVariables["BuildVersion"]);
                res.Add("name", em.Engine.StringVariables["BuildName"]);
            }

            res.Add("LocationPrg", this.RootAmdLocationPrg ? "YES" : "NO");
            res.Add("NetPath", this.RootPath["NetInDormerio"]);
            res.Add("CommonProgramData", this.RootPath["PDat"]);

            return res;
        }

        /// <summary>
        /// Looks up the key with both sides lower-cased, so "DefaultCountry" also finds
        /// "defaultcountry". If several keys differ only in case, the first one found is used. A
        /// null dictionary or a blank value means the receiver is not called.
        /// </summary>
        public static void IfKeyInDictDo(string key, Dictionary<string, string> keyValue, Action<string> receiver)
        {
            if (keyValue != null)
            {
                var keys = keyValue.Keys;
                var keyLower = key.ToLower();
                var seekKey = keys.FirstOrDefault(fd => fd.ToLower() == keyLower);
                if (seekKey != null)
                {
                    if (keyValue.ContainsKey(seekKey))
                    {
                        var infoLocation = keyValue[seekKey];
                        if (!string.IsNullOrWhiteSpace(infoLocation))
                        {
                            receiver.Invoke(infoLocation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The key must contain '*' after its first character. Every dictionary key that starts
        /// with the whole token is passed on with the text after the star position. For example,
        /// token "Path*P" matches "Path*Prg", and the receiver gets the value and "Prg".
        /// </summary>
        public static void IfMKeyInDictDo(string key, Dictionary<string, string> keyValue, Action<string, string> receiver)
        {
            if (keyValue != null)
            {
                var token = key;
                var indexAst = token.IndexOf('*');
                if (indexAst > 0)
                {
                    foreach (var sTest in keyValue.Keys)
                    {
                        if (sTest.StartsWith(token, StringComparison.InvariantCultureIgnoreCase))
                        {
                            receiver.Invoke(keyValue[sTest], sTest.Substring(indexAst + 1));
                        }
                    }
                }
            }
        }

        /// <summary>Read list of sections.</summary>
        /// <param name="iniDoc" type="IniDocument">To read from.</param>
        /// <returns>List of section names.</returns>
        private static string[] ReadSections(IniDocument iniDoc)
        {
            // Returns the section names in document order, and an empty array when the document
            // has no sections.
            var res = new string[iniDoc.Sections.Count];
            for (var iSection = 0; iSection < iniDoc.Sections.Count; ++iSection)
            {
                var sec = iniDoc.Sections[iSection];
                res[iSection] = sec.Name;
            }

            return res;
        }

        /// <summary>
        /// Sections are matched by exact, case-sensitive name, and an empty dictionary is returned
        /// when the document has no sections at all. Values are taken as they are, so blank values
        /// stay in the result.
        /// </summary>
        public static Dictionary<string, string> ReadKeyValuePairs(string section, IniDocument iniDoc)
        {
            var doc = iniDoc;
            IniSection current = null;
            for (var index = 0; index < doc.Sections.Count; ++index)
            {
                current = doc.Sections[index];
                if (current.Name == section)
                {
                    break;
                }
            }

            if (current != null)
            {
                Dictionary<string, string> res = new Dictionary<string, string>(current.ItemCount);
                foreach (var k in current.GetKeys())
                {
                    res.Add(k, current.GetValue(k));
                }

                return res;
            }

            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Like the sections in WriteIni, but keys are indented two columns deeper and only null or
        /// empty values are skipped, so whitespace-only values are written.
        /// </summary>
        public static void WriteKeyValuePairs(Dictionary<string, string> input, string section, IniWriter output)
        {
            var indentation = output.Indentation;
            output.WriteSection(section);
            output.Indentation = indentation + 2;
            foreach (var key in input.Keys)
            {
                var value = input[key];
                if (!string.IsNullOrEmpty(value))
                {
                    output.WriteKey(key, value);
                }
            }
            output.Indentation = indentation;
        }

        /// <summary>Calculate the features.</summary>
        /// <returns>Map for packages and corresponding features.</returns>
        public Dictionary<string, HashSet<string>> CalculateFeatures()
        {
            // Maps each region's package ids to the features that region computes for that package
            // using RootDefaultCountry. Dictionary.Add throws if two regions yield the same id,
            // compared without case.
            var res = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var region in this.Collection.Keys)
            {
                var item = this.Collection[region];
                foreach (var package in item.PackageIds)
                {
                    res.Add(package, item.CalcCountryFeatures(package, this.RootDefaultCountry));
                }
            }

            return res;
        }

        /// <summary>
        /// With HasFeatures, a region passes only if it has a default or general feature other than
        /// one LocationPrg entry. For example, DefaultFeat holding only LocationPrg and an empty
        /// GeneralFeat gives false. The switch uses a trimmed, lower-cased name, while the
        /// Collection lookup uses the name as given.
        /// </summary>
        private bool IsRegionInTrait(string name, RegionTraits trait)
        {
            var ln = name.Trim().ToLower();
            var result = true;
            if (result && trait.HasFlag(RegionTraits.HasFeatures))
            {
                FeatureCountryOfRegion fcr = this.Collection[name];
                var l = new List<string>();
                l.AddRange(fcr.DefaultFeat);
                l.AddRange(fcr.GeneralFeat);
                l.Remove(PathViewModel.LocationPrg);
                if (l.Count == 0)
                {
                    result = false;
                }
            }

            // Etc, Lib, Pcc, Pea and Prg need AlwaysLocal; Std, Aow, Tex and Mod need StdLike. Any
            // other name throws, including the PrerequisitePrefix region if present.
            switch (ln)
            {
                case "etc":
                    if (result && !trait.HasFlag(RegionTraits.AlwaysLocal))
                    {
                        result = false;
                    }

                    break;
                case "lib":
                    if (result && !trait.HasFlag(RegionTraits.AlwaysLocal))
                    {
                        result = false;
                    }

                    break;
                case "pcc":
                    if (result && !trait.HasFlag(RegionTraits.AlwaysLocal))
                    {
                        result = false;
                    }

                    break;
                case "pea":
                    if (result && !trait.HasFlag(RegionTraits.AlwaysLocal))
                    {
                        result = false;
                    }

                    break;
                case "prg":
                    if (result && !trait.HasFlag(RegionTraits.AlwaysLocal))
                    {
                        result = false;
                    }

                    break;
                case "std":
                    if (result && !trait.HasFlag(RegionTraits.StdLike))
                    {
                        result = false;
                    }

                    break;
                case "aow":
                    if (result && !trait.HasFlag(RegionTraits.StdLike))
                    {
                        result = false;
                    }

                    break;
                case "tex":
                    if (result && !trait.HasFlag(RegionTraits.StdLike))
                    {
                        result = false;
                    }

                    break;
                case "mod":
                    if (result && !trait.HasFlag(RegionTraits.StdLike))
                    {
                        result = false;
                    }

                    break;
                default:
                    throw new ArgumentException("Unknown name for region.", name);
            }

            return result;
        }

        /// <summary>To Format output for installation paths.</summary>
        public struct InstallPath
        {
            /// <summary>
            /// Holds a package's destination path and the country taken from the end of its package
            /// name.
            /// </summary>
            public string DestinationPath;
            public string Country;
            private string packageName;

            /// <summary>
            /// The country is whatever follows the first collNameLength characters, with a capital
            /// first letter. With collNameLength 3, "abcxyz" gives Country "Xyz". A name no longer
            /// than collNameLength gives an empty Country.
            /// </summary>
            public InstallPath(int collNameLength, string packageName, string path)
            {
                this.packageName = packageName;
                this.DestinationPath = path;
                if (packageName.Length > collNameLength)
                {
                    var tempCountry = packageName.Substring(collNameLength);
                    this.Country = tempCountry.First().ToString().ToUpper() + tempCountry.Substring(1).ToLower();
                }
                else
                {
                    this.Country = string.Empty;
                }
            }

            /// <summary>Gets the name of the package.</summary>
            public string PackageName
            {
                get
                {
                    // Puts the normalized country back onto the name, so "abcxyz" with Country
                    // "Xyz" returns "abcXyz".
                    if (this.Country == string.Empty)
                    {
                        return this.packageName;
                    }
                    else
                    {
                        return this.packageName.Substring(0, this.packageName.Length - this.Country.Length) + this.Country;
                    }
                }
            }

            /// <summary>
            /// Resolves the path to a full path and, for a drive-letter root with a mapping,
            /// replaces the "X:" prefix with that mapping. For example, "S:\a" with the mapping
            /// "C:\work" becomes "C:\work\a". When no mapping exists or any exception occurs, the
            /// original input is returned unresolved, and null or empty input is returned as it is.
            /// </summary>
            public static string ConvertToNoSubstPath(string path)
            {
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        var input = new FileInfo(path).FullName;
                        var rootSegment = Path.GetPathRoot(input);
                        if (rootSegment.Length > 1 && rootSegment[1] == Path.VolumeSeparatorChar)
                        {
                            var driveMapping = Subst.GetDriveMapping(rootSegment[0]);
                            if (driveMapping != string.Empty)
                            {
                                return driveMapping + input.Substring(2);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return path;
            }

            /// <summary>Calc the installation path, respecting defaultCountry.</summary>
            /// <param name="defaultCountry" type="string">Country Code to compare to with Country.</param>
            /// <returns>String with resulting path.</returns>
            public string InstallationPath(string defaultCountry)
            {
                // Only a country different from defaultCountry, compared without case, gets a
                // ".Country" suffix. For example, DestinationPath "C:\p" with Country "Xyz" and
                // defaultCountry "abc" gives "C:\p.Xyz". A null or empty Country gives the plain
                // path, and a null Country occurs with a default-constructed struct.
                if (this.Country == null)
                {
                    return ConvertToNoSubstPath(this.DestinationPath);
                }
                else if (this.Country.Length == 0)
                {
                    return ConvertToNoSubstPath(this.DestinationPath);
                }
                else if (string.Equals(defaultCountry, this.Country, StringComparison.InvariantCultureIgnoreCase))
                {
                    return ConvertToNoSubstPath(this.DestinationPath);
                }
                else
                {
                    return ConvertToNoSubstPath(this.DestinationPath + "." + this.Country);
                }
            }
        }

        public const string Texturen = "Texturen";
    }
}
