#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dormerio.Contracts;
using Dormerio.Enums;
using GlobalIncludes__ObvoNia_UtilityLanguage;
using Dormerio.Helper.PrettyException;
using Dormerio.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Reflection;

#endregion

namespace Dormerio.Models
{
    /// <summary>
    ///     Extension of the models.
    /// </summary>
    public partial class MultiPassModel
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public MultiPassModel()
        {
            // Prepare _lastCalculateStatusRegardingParallelStd, since for required it is generated later below (same as uninstall plan).
            this.lastCalculateStatusRegardingParallelStd = CompareLocalstdNetmgrpath.Unknown;

            this.ParseCommandLine();
            this.planApplyOnPrepared = false;
            this.planApplyOnRequired = false;
        }

        #endregion

        #region Fields

        #region NonStatics

        private bool planApplyOnPrepared;

        private CompareLocalstdNetmgrpath lastCalculateStatusRegardingParallelStd;

        #endregion

        #endregion

        #region Public Properties

        /// <summary>
        /// Need to know for generating/applying.
        /// </summary>
        public bool PlanForUninstallAvailable
        {
            get => !string.IsNullOrWhiteSpace(this.uninstdormeRio);
        }

        /// <summary>
        /// Need to know, because UpdateComponents skips part if no reload was required.
        /// </summary>
        public CompareLocalstdNetmgrpath LastCalculateStatusRegardingParallelStd
        {
            get
            {
                return this.lastCalculateStatusRegardingParallelStd;
            }
        }

        /// <summary>
        ///     Need to know for generating/applying.
        /// </summary>
        public bool PlanForReinstallAvailable
        {
            get
            {
                var engineModel = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
                var p = engineModel.Engine.StringVariables[MultiPassModel.InstdormeRio];
                // Same rule as GetInstdormeRioFromEngine: a stored plan counts only when it is
                // longer than 10 characters, so empty or near-empty leftovers are treated as no
                // plan.
                return p.Length > 10;
            }
        }

        #endregion

        #region Public Methods and Operators

        public static CompareLocalstdNetmgrpath CalculateStatusRegardingParallelStd(
            bool isLocationPrgInPresentStdTexAowMod,
            bool isInstalledStdTexAowMod,
            bool isInstalledLicEtcPccPrg,
            string netManagerXmlCentralPath,
            string stdInstallLocation)
        {
            var log = ServiceProvider.ILoggingService;

            // The order of these checks sets precedence. Missing central path and missing program
            // both mean NotInstalled before location is considered, and Final wins over Prepared.
            if (string.IsNullOrWhiteSpace(netManagerXmlCentralPath))
            {
                log.Log(LogLevel.Verbose, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " is missing netManagerXml - so it is not installed.");
                return CompareLocalstdNetmgrpath.NotInstalled;
            }

            if (!isInstalledLicEtcPccPrg)
            {
                log.Log(LogLevel.Verbose, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " is not installed.");
                return CompareLocalstdNetmgrpath.NotInstalled;
            }

            if (isLocationPrgInPresentStdTexAowMod)
            {
                log.Log(LogLevel.Verbose, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " is final.");
                return CompareLocalstdNetmgrpath.Final;
            }

            if (!isInstalledStdTexAowMod)
            {
                log.Log(LogLevel.Verbose, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " is prepared.");
                return CompareLocalstdNetmgrpath.Prepared;
            }

            try
            {
                // Both paths are normalised and stripped of a trailing separator before a
                // case-insensitive comparison, so "C:\X\" and "c:\x" count as equal.
                var x = PathViewModel.RemoveLastDirectorySeparatorChar(
                    Path.GetFullPath(stdInstallLocation));
                var y = PathViewModel.RemoveLastDirectorySeparatorChar(
                    Path.GetFullPath(netManagerXmlCentralPath));

                var equalLocalstdNetmgrpath = string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
                if (equalLocalstdNetmgrpath)
                {
                    log.Log(LogLevel.Verbose, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " is good, due to " + x + " " + y + ".");
                    return CompareLocalstdNetmgrpath.LocalIsGood;
                }

                log.Log(LogLevel.Verbose, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " is required, due to not equal. " + x + " " + y + ".");
                return CompareLocalstdNetmgrpath.Required;
            }
            catch (Exception exception)
            {
                log.Log(LogLevel.Error, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " " + exception.ToPrettyString());
                return CompareLocalstdNetmgrpath.Unknown;
            }
        }

        public CompareLocalstdNetmgrpath CalculateStatusRegardingParallelStd(
            DetectionModel detectionModel,
            PathViewModel pathViewModel)
        {
            // Get.
            var dormerioServices = ServiceProvider.DormerioServices;

            var stdLikes = PathViewModel.GetPresentPackagesWithRegionTrait(
                detectionModel,
                RegionTraits.StdLike | RegionTraits.HasLocationPrg);
            var hasStd = PathViewModel.GetPresentPackagesWithRegionTrait(
                detectionModel,
                RegionTraits.StdLike);
            var hasLocal = PathViewModel.GetPresentPackagesWithRegionTrait(
                detectionModel,
                RegionTraits.AlwaysLocal);

            var stdInstallLocation = pathViewModel.CalculateCentralPath(
                PathViewModel.CalculateCentralPathOptions.Installed_LocalStd_HotRetrieval);

            var paq = ServiceProvider.LocalMachine.MeasurePathQuery(
                dormerioServices.Configuration.Tag,
                dormerioServices.Configuration.Reg,
                int.Parse(dormerioServices.Configuration.Version));
            var netInstallLocation = paq.PathNetFromNetManagerFile;

            var status = MultiPassModel.CalculateStatusRegardingParallelStd(
                stdLikes.Any(),
                hasStd.Any(),
                hasLocal.Any(),
                netInstallLocation,
                stdInstallLocation);

            // A plan has already been applied for this status in this run, yet detection still
            // reports the same status. The status is therefore reported as Error instead of
            // applying again.
            if ((status == CompareLocalstdNetmgrpath.Prepared && this.planApplyOnPrepared)
                || (status == CompareLocalstdNetmgrpath.Required && this.planApplyOnRequired))
            {
                var log = ServiceProvider.ILoggingService;
                log.Log(LogLevel.Error, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " " + status + " change to error due to earlier apply.");
                this.lastCalculateStatusRegardingParallelStd = CompareLocalstdNetmgrpath.Error;
            }
            else
            {
                this.lastCalculateStatusRegardingParallelStd = status;
            }

            return this.lastCalculateStatusRegardingParallelStd;
        }

        /// <summary>
        /// Scan and set.
        /// </summary>
        public void ParseCommandLine()
        {
            var engineModel = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
            var args = engineModel.Command.GetCommandLineArgs();
            for (var i = 0; i < args.Length; i++)
            {
                // "/ParallelStd" "LocationPrg"
                if ((args.Length > i + 1) && (string.Compare(args[i], "/ParallelStd", StringComparison.InvariantCultureIgnoreCase) == 0))
                {
                    // Skip "/ParallelStd" and store the following argument.
                    var t = args[++i]; // "LocationPrg"
                    engineModel.SetEngineVariable("ParallelStd", t);
                }
            }
        }

        /// <summary>
        /// Calculate a plan required in second pass.
        /// </summary>
        /// <returns></returns>
        /// <remarks> Needed again for second pass.
        /// Expected to be invokable later than...SetEngineVariable_forUninstall. Especially not by Wix or elsewhere.
        /// </remarks>
        public string GetInstdormeRioFromEngine()
        {
            var engineModel = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
            var log = ServiceProvider.ILoggingService;
            var methodName = MethodInfo.GetCurrentMethod()?.Name ?? "?";
            try
            {
                var p = engineModel.Engine.StringVariables[MultiPassModel.InstdormeRio];
                // Values of 10 characters or fewer count as absent and give null, the same as when
                // the variable cannot be read.
                if (p.Length > 10)
                {
                    return p;
                }

                log?.Log(LogLevel.Error, methodName + " No content in Engine.");
            }
            catch (Exception exception)
            {
                log?.Log(LogLevel.Error, exception.ToPrettyString());
            }

            return null;
        }

        public bool ApplyPlan(
            InstallationViewModel installationViewModel,
            CompareLocalstdNetmgrpath compare)
        {
            // Get.
            var log = ServiceProvider.ILoggingService;
            var planModel = ServiceProvider.Current.GetService<PlanModel>(ErrorAction.Exception);

            // Configure.
            planModel.Uninstall = Uninstall.Unset;
            // Only Required removes the existing local or parallel program as part of applying.
            if (compare == CompareLocalstdNetmgrpath.Required)
            {
                planModel.Uninstall = Uninstall.LocalOrParallelPrg;
            }

            var plan = GetPlan(compare);

            // For Prepared, the installation options detected in the first pass are restored from
            // the engine, and the plan model is recalculated before the stored plan is run.
            if (compare == CompareLocalstdNetmgrpath.Prepared)
            {
                // Already detected installed packages.
                var rootViewModel = ServiceProvider.RootViewModel;
                var installationOptionGroupEvaluation = GetInstallationOptionFromEngine();
                rootViewModel.CalcInstallationOptionGroupEntries('M', installationOptionGroupEvaluation);

                // Already calculated installation options (simulated).
                var featureViewModel = ServiceProvider.FeatureViewModel;

                // Languages etc.
                featureViewModel.CalculatePlanModel(LaunchAction.Modify, false);
                var bdb = ServiceProvider.Current.GetService<PlanModel>(ErrorAction.Exception);
            }

            // Load and process the Plan components, build proper install Plan.
            if (!string.IsNullOrWhiteSpace(plan))
            {
                var newPlan = Plan.ReadIniFromText(plan);
                if (newPlan != null)
                {
                    installationViewModel.RunPlanByMultiPass(newPlan);
                    // Each flag is set only after a plan actually ran, so a later detection of the
                    // same status becomes Error.
                    if (compare == CompareLocalstdNetmgrpath.Prepared)
                    {
                        this.planApplyOnPrepared = true;
                    }
                    else if (compare == CompareLocalstdNetmgrpath.Required)
                    {
                        this.planApplyOnRequired = true;
                    }

                    return true;
                }
            }

            log.Log(LogLevel.Standard, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " (" + compare + ") failed due to getting no plan.");

            return false;
        }

        public string GetPlan(CompareLocalstdNetmgrpath compare)
        {
            var log = ServiceProvider.ILoggingService;
            switch (compare)
            {
                case CompareLocalstdNetmgrpath.LocalIsGood:
                    return null;
                case CompareLocalstdNetmgrpath.Final:
                    return null;
                case CompareLocalstdNetmgrpath.NotInstalled:
                    return null;
                case CompareLocalstdNetmgrpath.Required:
                    return this.uninstdormeRio;
                case CompareLocalstdNetmgrpath.Prepared:
                    // Prepared is the second pass, so its plan comes from the engine variable.
                    // Required uses the uninstall plan held in memory from this run.
                    return this.GetInstdormeRioFromEngine();
                case CompareLocalstdNetmgrpath.Unknown:
                    break;
            }

            log.Log(LogLevel.Error, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " can't handle unkown CompareLocalstdWithNetmanagerxmlpath.");
            return null;
        }

        public bool CalculatePlansAndStoreInEngineVariable()
        {
            var planXS = this.CalcPlansForInstallation();
            var uninstdormeRio = planXS.Item1;
            var instdormeRio = planXS.Item2;

            var engineModel = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
            var uninstdormeRioEmpty = string.IsNullOrWhiteSpace(uninstdormeRio);
            var instdormeRioEmpty = string.IsNullOrWhiteSpace(instdormeRio);
            // Succeeds if either plan is non-empty. The uninstall plan stays in memory only, while
            // the install plan goes to the engine so it survives into the next run.
            if (!instdormeRioEmpty || !uninstdormeRioEmpty)
            {
                // Both or singles. 
                this.uninstdormeRio = planXS.Item1; // For later apply
                engineModel.SetEngineVariable(MultiPassModel.InstdormeRio, planXS.Item2); // For second pass for components done after restart.
                return true;
            }

            var log = ServiceProvider.ILoggingService;
            log.Log(LogLevel.Error, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " failed due to U:" + uninstdormeRioEmpty + " I:" + instdormeRioEmpty + ".");
            return false;
        }

        public void ClearEngineVariable()
        {
            var engineModel = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
            engineModel.SetEngineVariable(MultiPassModel.InstdormeRio, string.Empty); // For second pass for components done after restart.
            engineModel.SetEngineVariable(MultiPassModel.DetectionPlan, string.Empty);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Calculates/Builds a regular uninstall Plan and a regular install Plan.
        /// Prepared for usage in Begin.
        /// </summary>
        /// <returns></returns>
        /// <remarks> Expected to be invokable prior to...SetEngineVariable.
        /// Especially not by being triggered in Wix, since that would cause the MSI action to fail.</remarks>
        private Tuple<string, string> CalcPlansForInstallation()
        {
            // Get.
            var log = ServiceProvider.ILoggingService;
            var dormerioServices = ServiceProvider.Current.GetService<DormerioServices>(ErrorAction.Exception);

            // Process: 
            var locationPrg = false;
            // The first build, without LocationPrg, becomes the uninstall plan. Always-local
            // regions are left untouched and std-like regions are set to absent.
            var instdormeRioRev2 = this.BuildPlan(locationPrg);

            if (instdormeRioRev2 != null)
            {
                instdormeRioRev2.ApplyRequestToRegion(RegionTraits.AlwaysLocal, RequestState.None);
                instdormeRioRev2.ApplyRequestToRegion(RegionTraits.StdLike, RequestState.Absent);
                var uninstdormeRioRev2 = instdormeRioRev2.WriteIni();
                // IMPORTANT: We generate the second install plan after removal... and model calculations would fail without an uninstall.
                // As such we generate the second install plan already upfront.

                locationPrg = true;
                // The install plan must be built now, before anything is removed, because the
                // model calculations would fail after an uninstall. It removes std-like regions
                // and re-adds those with features at the LocationPrg paths.
                var instdormeRioRev1 = this.BuildPlan(locationPrg);
                if (instdormeRioRev1 != null)
                {
                    instdormeRioRev1.ApplyRequestToRegion(RegionTraits.AlwaysLocal, RequestState.None);
                    instdormeRioRev1.ApplyRequestToRegion(RegionTraits.StdLike, RequestState.Absent);
                    instdormeRioRev1.ApplyRequestToRegion(
                        RegionTraits.StdLike | RegionTraits.HasFeatures,
                        RequestState.Present);
                    var instdormeRioIni = instdormeRioRev1.WriteIni();
                    
                    return Tuple.Create(uninstdormeRioRev2, instdormeRioIni);
                }

                log.Log(LogLevel.Error, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " No install plan.");
            }
            else
            {
                log.Log(LogLevel.Standard, (MethodInfo.GetCurrentMethod()?.Name ?? "?") + " No uninstall plan - Probably because there are related packages.");
            }

            // Any failure gives two empty strings, which makes
            // CalculatePlansAndStoreInEngineVariable report failure.
            return Tuple.Create(string.Empty, string.Empty);
        }

        /// <summary>
        ///     Be careful: The Plan has to be calculated... here it is assumed, that simulating is done
        /// </summary>
        private Plan BuildPlan(bool locationPrg)
        {
            var log = ServiceProvider.ILoggingService;
            var detectionModel = ServiceProvider.Current.GetService<DetectionModel>(ErrorAction.Exception);
            var rootViewModel = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
            // The simulation flag is set only around CalculatePlanModel and reset straight after,
            // so later path calculations see the real location.
            rootViewModel.ClearSelection();
            var pathViewModel = ServiceProvider.Current.GetService<PathViewModel>(ErrorAction.Exception);
            pathViewModel.MultiPassModelSimulatesLocationPrg = locationPrg;
            var featureViewModel = ServiceProvider.Current.GetService<FeatureViewModel>(ErrorAction.Exception);
            featureViewModel.CalculatePlanModel(LaunchAction.Modify, true);
            pathViewModel.MultiPassModelSimulatesLocationPrg = false;
            var planModel = ServiceProvider.Current.GetService<PlanModel>(ErrorAction.Exception);
            if (locationPrg)
            {
                // With LocationPrg, all MSI paths are placed under the program path, such as
                // PathPrgMsi\Std. The net path is the program path itself.
                planModel.Amd.Add("LocationPrg");
                planModel.PathAowMsi = Path.Combine(planModel.PathPrgMsi, "Aow");
                planModel.PathStdMsi = Path.Combine(planModel.PathPrgMsi, "Std");
                planModel.PathModMsi = Path.Combine(planModel.PathPrgMsi, "Mod");
                planModel.PathNetMsi = planModel.PathPrgMsi;
            }

            // Create vessel for calculation - and mark everything as local.
            var dataRef = Plan.ReadPlanModel(planModel);

            // Read REGIONDEF.
            var capCtr = dataRef.RootDefaultCountry[0].ToString() +
                         dataRef.RootDefaultCountry.Substring(1).ToLower();

            // Make active:
            // - Was active at bootstrap and is moved into our one
            // - Newly added - but not designated for removal.
            var supportedPackages = PlanPbc.GetSupportedPackage().ToList();
            // Package ids are three letters for a region, or six for a region plus country.
            // Region-only ids are handled first, then foreign countries, then the default country.
            // This way, when the default-country pass checks GeneralFeat, general features are
            // already collected.
            var presentOnly = detectionModel.Data.Where(p => (p.Value.PackageState == PackageState.Present) && !supportedPackages.Contains(p.Key)).Select(p => p.Key).ToArray();
            var shopsOnly = presentOnly.Where(p => p.Length == 3);
            var shops = presentOnly.Where(p => (p.Length == 6) && (p.Substring(3, 3) != capCtr));
            var general = presentOnly.Where(p => (p.Length == 6) && (p.Substring(3, 3) == capCtr));
            var presentPrioritized = shopsOnly.Concat(shops).Concat(general).ToArray();

            foreach (var id in presentPrioritized)
            {
                if ((id.Length == 6) && (id.Substring(3, 3) != capCtr))
                {
                    // Alien -> .
                    var a = dataRef.Collection[id.Substring(0, 3)];
                    var factsPlus = detectionModel.Data[id].FeatureStates;
                    foreach (var factKey in factsPlus.Keys)
                    {
                        // Country features are keyed "Ctr" plus a separator, then the code, so
                        // characters 4 to 6 hold the three-letter country.
                        if (factKey.Substring(0, 3) == "Ctr")
                        {
                            if (factsPlus[factKey] == FeatureState.Local)
                            {
                                var cn = factKey.Substring(4, 3);
                                if (!a.Country.Contains(cn))
                                {
                                    log.Log(LogLevel.Debug, "Add " + cn + " to region " + id.Substring(0, 3));
                                    a.Country.Add(cn);
                                }
                                else
                                {
                                    log.Log(LogLevel.Debug, "Ignore " + cn + " to region " + id.Substring(0, 3));
                                }
                            }
                            else
                            {
                                log.Log(LogLevel.Debug, "Ignore " + factKey + " of " + id);
                            }
                        }
                        else
                        {
                            if (factsPlus[factKey] == FeatureState.Local)
                            {
                                // Ext.Reg is kept out of the general features of foreign packages.
                                // A default-country package can still add it as a default feature.
                                if (factKey == "Ext.Reg")
                                {
                                    log.Log(LogLevel.Debug, "Skip Add " + factKey + " as general in region " + id.Substring(0, 3));
                                }
                                else
                                {
                                    // Be aware - since Ext.Reg is language specific it should be moved as default module (later to default language).
                                    log.Log(LogLevel.Debug, "Add " + factKey + " as general in region " + id.Substring(0, 3));
                                    a.GeneralFeat.Add(factKey);
                                }
                            }
                            else
                            {
                                log.Log(LogLevel.Debug, "Ignore " + factKey + " of " + id);
                            }
                        }
                    }
                }
                else if ((id.Length == 6) && (id.Substring(3, 3) == capCtr))
                {
                    // Own -> Keep default country...
                    var a = dataRef.Collection[id.Substring(0, 3)];
                    var factsPlus = detectionModel.Data[id].FeatureStates;
                    foreach (var factKey in factsPlus.Keys)
                    {
                        if ((factsPlus[factKey]==FeatureState.Local)&&(factKey.Substring(0, 3)!="Ctr"))
                        {
                            if (!a.GeneralFeat.Contains(factKey))
                            {
                                log.Log(LogLevel.Debug, "Add " + factKey + " as default in region " + id.Substring(0, 3));
                                a.DefaultFeat.Add(factKey);
                            }
                        }
                    }

                    // The default country is stored upper-case, while ids use the capitalised
                    // form.
                    if ((detectionModel.Data[id].PackageState == PackageState.Present) && !a.Country.Contains(capCtr.ToUpper()))
                    {
                        a.Country.Add(capCtr.ToUpper());
                    }
                }
                else if (id.Length == 3)
                {
                    var a = dataRef.Collection[id];
                    var factsPlus = detectionModel.Data[id].FeatureStates;
                    foreach (var factKey in factsPlus.Keys)
                    {
                        if (factsPlus[factKey] == FeatureState.Local)
                        {
                            if (!a.GeneralFeat.Contains(factKey))
                            {
                                log.Log(LogLevel.Debug, "Add " + factKey + " as general in region " + id);
                                a.GeneralFeat.Add(factKey);
                            }
                            else
                            {
                                log.Log(LogLevel.Debug, "Ignore " + factKey + " since already added.");
                            }
                        }
                        else
                        {
                            log.Log(LogLevel.Debug,"Ignore " + factKey + " in region "+id+" due to feature state.");
                        }
                    }
                }
                else
                {
                    log.Log(LogLevel.Debug, "Ignore " + id + " due being unexpected.");
                }
            }

            return dataRef;
        }
        #endregion
    }
}
