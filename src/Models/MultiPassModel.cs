/*
 * Keeps remove and reinstall plans between installer passes and decides from detected packages and
 * the network manager path whether a pass must remove, reinstall or leave the standard data alone.
 * CalculatePlansAndStoreInEngineVariable builds two plans through CalcPlansForInstallation and
 * BuildPlan. The removal plan stays in an instance field, and the reinstall plan goes into a Burn
 * engine string variable. The instance CalculateStatusRegardingParallelStd collects package traits
 * and paths, runs the static check and records the status. ApplyPlan then picks the matching plan
 * through GetPlan, runs it and sets a flag, so computing the same status again yields Error.
 */
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Helper.PrettyException;
using Dormerio.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Dormerio.Models
{
  public class MultiPassModel
  {
    /// <summary>
    /// Engine variable that holds the reinstall plan as INI text; GetInstdormeRioFromEngine and
    /// PlanForReinstallAvailable read it back.
    /// </summary>
    private static readonly string InstdormeRio = "ReinstdormeRio";
    /// <summary>
    /// Engine variable that holds the detected options as comma-separated UsageType/int pairs.
    /// </summary>
    private static readonly string DetectionPlan = "DetectionPlan";
    /// <summary>
    /// Removal plan as INI text, kept only in this instance; GetPlan hands it out for the Required
    /// status.
    /// </summary>
    private string uninstdormeRio;
    /// <summary>
    /// Set by ApplyPlan after a Required or Prepared plan has run;
    /// CalculateStatusRegardingParallelStd then turns a repeat of that status into Error.
    /// </summary>
    private bool planApplyOnRequired;
    private bool planApplyOnPrepared;

    private CompareLocalstdNetmgrpath lastCalculateStatusRegardingParallelStd;

    public MultiPassModel()
    {
      this.lastCalculateStatusRegardingParallelStd = CompareLocalstdNetmgrpath.Unknown;
      // Copies a /ParallelStd command-line value into the engine before any status is calculated.
      this.ParseCommandLine();
      this.planApplyOnPrepared = false;
      this.planApplyOnRequired = false;
    }

    /// <summary>Gets a value indicating whether [plan for uninstall available].</summary>
    public bool PlanForUninstallAvailable => !string.IsNullOrWhiteSpace(this.uninstdormeRio);

    public CompareLocalstdNetmgrpath LastCalculateStatusRegardingParallelStd => this.lastCalculateStatusRegardingParallelStd;

    public bool PlanForReinstallAvailable
    {
      get
      {
        EngineModel service = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
        string stringVariable = service.Engine.StringVariables[InstdormeRio];
        // Counts as available only above 10 characters, so the empty value written by
        // ClearMultipassReinstdormeRioFromEngine gives false; GetInstdormeRioFromEngine uses the
        // same threshold.
        return stringVariable.Length > 10;
      }
    }

    /// <summary>
    /// Decides in a fixed order: no central path or no always-local package gives NotInstalled, a
    /// LocationPrg package gives Final, and no std-like package gives Prepared. Only after that are
    /// the two paths compared.
    /// </summary>
    public static CompareLocalstdNetmgrpath CalculateStatusRegardingParallelStd(bool isLocationPrgInPresentStdTexAowMod, bool isInstalledStdTexAowMod, bool isInstalledLicEtcPccPrg, string netManagerXmlCentralPath, string stdInstallLocation)
    {
      ILoggingService iloggingService = ServiceProvider.ILoggingService;
      if (string.IsNullOrWhiteSpace(netManagerXmlCentralPath))
      {
        iloggingService.Log(LogLevel.Verbose, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " is missing netManagerXml - so it is not installed.", "#L#", nameof (CalculateStatusRegardingParallelStd));
        return CompareLocalstdNetmgrpath.NotInstalled;
      }
      if (!isInstalledLicEtcPccPrg)
      {
        iloggingService.Log(LogLevel.Verbose, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " is not installed.", "#L#", nameof (CalculateStatusRegardingParallelStd));
        return CompareLocalstdNetmgrpath.NotInstalled;
      }
      if (isLocationPrgInPresentStdTexAowMod)
      {
        iloggingService.Log(LogLevel.Verbose, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " is final.", "#L#", nameof (CalculateStatusRegardingParallelStd));
        return CompareLocalstdNetmgrpath.Final;
      }
      if (!isInstalledStdTexAowMod)
      {
        iloggingService.Log(LogLevel.Verbose, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " is prepared.", "#L#", nameof (CalculateStatusRegardingParallelStd));
        return CompareLocalstdNetmgrpath.Prepared;
      }
      try
      {
        // Both paths are made absolute and have a trailing separator removed, then compared
        // case-insensitively, so "C:\Std" and "c:\STD" count as equal and give LocalIsGood.
        string str1 = PathViewModel.RemoveLastDirectorySeparatorChar(Path.GetFullPath(stdInstallLocation));
        string str2 = PathViewModel.RemoveLastDirectorySeparatorChar(Path.GetFullPath(netManagerXmlCentralPath));
        if (string.Equals(str1, str2, StringComparison.OrdinalIgnoreCase))
        {
          iloggingService.Log(LogLevel.Verbose, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " is good, due to " + str1 + " " + str2 + ".", "#L#", nameof (CalculateStatusRegardingParallelStd));
          return CompareLocalstdNetmgrpath.LocalIsGood;
        }
        iloggingService.Log(LogLevel.Verbose, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " is required, due to not equal. " + str1 + " " + str2 + ".", "#L#", nameof (CalculateStatusRegardingParallelStd));
        return CompareLocalstdNetmgrpath.Required;
      }
      catch (Exception ex)
      {
        iloggingService.Log(LogLevel.Error, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " " + ex.ToPrettyString<Exception>(Dormerio.Helper.PrettyException.ExceptionOrder.Ascending, 4), "#L#", nameof (CalculateStatusRegardingParallelStd));
        return CompareLocalstdNetmgrpath.Unknown;
      }
    }

    public static void DetectInstalledOptionsAndStoreInEngineVariable()
    {
      List<Tuple<UsageType, int>> selection = new List<Tuple<UsageType, int>>();
      DetectionModel service = ServiceProvider.Current.GetService<DetectionModel>(ErrorAction.Exception);
      // The callback collects one (UsageType, int) pair for each detected option of the present
      // data.
      FeatureViewModel.GetDetectionSimplification(service.DataRef.Present, (FeatureViewModel.PlanSetActivator) ((c, f) => selection.Add(Tuple.Create<UsageType, int>(c, f))));
      // Flattens the pairs into alternating numbers: pairs (2,5) and (1,0) become "2,5,1,0", which
      // GetInstallationOptionFromEngine splits back into pairs.
      int[] numArray = new int[selection.Count * 2];
      for (int index = 0; index < selection.Count; ++index)
      {
        int num1 = (int) selection[index].Item1;
        int num2 = selection[index].Item2;
        numArray[index * 2] = num1;
        numArray[index * 2 + 1] = num2;
      }
      string str = string.Join<int>(",", (IEnumerable<int>) numArray);
      ServiceProvider.EngineModel.SetEngineVariable(DetectionPlan, str);
    }

    public static void ClearMultipassReinstdormeRioFromEngine()
    {
      EngineModel service = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
      service.SetEngineVariable(InstdormeRio, string.Empty);
    }

    public static void ClearInstalledOptionsFromEngine()
    {
      ServiceProvider.EngineModel.SetEngineVariable(DetectionPlan, string.Empty);
    }

    public static List<Tuple<UsageType, int>> GetInstallationOptionFromEngine()
    {
      string stringVariable = ServiceProvider.EngineModel.Engine.StringVariables[DetectionPlan];
      List<Tuple<UsageType, int>> installationOptionFromEngine = new List<Tuple<UsageType, int>>();
      // An empty or one-character value yields an empty list; otherwise the text must be the
      // even-length numeric list written by DetectInstalledOptionsAndStoreInEngineVariable,
      // because int.Parse throws on anything else.
      if (stringVariable.Length > 1 && !string.IsNullOrEmpty(stringVariable))
      {
        string[] strArray = stringVariable.Split(',');
        // Steps by two: the even item is the UsageType, the odd item is its number.
        for (int index = 0; index < strArray.Length; index += 2)
        {
          UsageType key = (UsageType) int.Parse(strArray[index]);
          int num = int.Parse(strArray[index + 1]);
          installationOptionFromEngine.Add(Tuple.Create<UsageType, int>(key, num));
        }
      }
      return installationOptionFromEngine;
    }

    /// <summary>
    /// Calculates the status regarding parallel std.
    /// </summary>
    /// <param name="pathViewModel">pathViewModel is supposed to be global.</param>
    /// <param name="detectionModel">detectionModel is supposed to be local.</param>
    public CompareLocalstdNetmgrpath CalculateStatusRegardingParallelStd(
      DetectionModel detectionModel,
      PathViewModel pathViewModel)
    {
      // Checks the given detection data and the central path to find out which pass is due, and
      // remembers the result in lastCalculateStatusRegardingParallelStd.
      LocalMachine localMachine = ServiceProvider.LocalMachine;
      DormerioServices dormerioServices = ServiceProvider.DormerioServices;
      // Each trait counts as installed when either a present package or a related package has it.
      List<string> pkgsReqTypeAndTraits1 = PathViewModel.GetPresentPackagesWithRegionTrait(detectionModel, RegionTraits.StdLike | RegionTraits.HasLocationPrg);
      List<string> pkgsReqTypeAndTraits2 = PathViewModel.GetPresentPackagesWithRegionTrait(detectionModel, RegionTraits.StdLike);
      List<string> pkgsReqTypeAndTraits3 = PathViewModel.GetPresentPackagesWithRegionTrait(detectionModel, RegionTraits.AlwaysLocal);
      List<string> traitsInOverallFile1 = PathViewModel.GetRelatedPackagesWithRegionTrait(detectionModel, RegionTraits.StdLike | RegionTraits.HasLocationPrg);
      List<string> traitsInOverallFile2 = PathViewModel.GetRelatedPackagesWithRegionTrait(detectionModel, RegionTraits.StdLike);
      List<string> traitsInOverallFile3 = PathViewModel.GetRelatedPackagesWithRegionTrait(detectionModel, RegionTraits.AlwaysLocal);
      string stdInstallLocation = pathViewModel.CalculateCentralPath(PathViewModel.CalculateCentralPathOptions.Installed_LocalStd_HotRetrieval);
      // The network path comes from the net manager file of the configured product;
      // Configuration.Version must parse as an integer or int.Parse throws.
      string pathNetFromNetManagerFile = localMachine.MeasurePathQuery(dormerioServices.Configuration.Tag, dormerioServices.Configuration.Reg, int.Parse(dormerioServices.Configuration.Version)).PathNetFromNetManagerFile;
      CompareLocalstdNetmgrpath lstdNetmgrpath = MultiPassModel.CalculateStatusRegardingParallelStd(pkgsReqTypeAndTraits1.Any<string>() || traitsInOverallFile1.Any<string>(), pkgsReqTypeAndTraits2.Any<string>() || traitsInOverallFile2.Any<string>(), pkgsReqTypeAndTraits3.Any<string>() || traitsInOverallFile3.Any<string>(), pathNetFromNetManagerFile, stdInstallLocation);
      // && binds tighter than ||, so Error comes only when the computed status equals one whose
      // plan was already applied. For example, after ApplyPlan(Required) succeeds, a later
      // Required becomes Error, while Prepared still passes through.
      if (lstdNetmgrpath == CompareLocalstdNetmgrpath.Prepared && this.planApplyOnPrepared || lstdNetmgrpath == CompareLocalstdNetmgrpath.Required && this.planApplyOnRequired)
      {
        ILoggingService iloggingService = ServiceProvider.ILoggingService;
        iloggingService.Log(LogLevel.Error, string.Format("{0} {1} change to error due to earlier apply.", (object) (MethodBase.GetCurrentMethod()?.Name ?? "?"), (object) lstdNetmgrpath), "#L#", nameof (CalculateStatusRegardingParallelStd));
        this.lastCalculateStatusRegardingParallelStd = CompareLocalstdNetmgrpath.Error;
      }
      else
        this.lastCalculateStatusRegardingParallelStd = lstdNetmgrpath;
      return this.lastCalculateStatusRegardingParallelStd;
    }

    public void ParseCommandLine()
    {
      EngineModel service = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
      string[] commandLineArgs = service.Command.GetCommandLineArgs();
      for (int index = 0; index < commandLineArgs.Length; ++index)
      {
        // A switch is used only when a value follows it. "/ParallelStd X" stores X and ++index
        // skips X. A trailing "/ParallelStd" is ignored, and when the switch repeats, the last
        // value wins.
        if (commandLineArgs.Length > index + 1 && string.Compare(commandLineArgs[index], "/ParallelStd", StringComparison.InvariantCultureIgnoreCase) == 0)
        {
          string str = commandLineArgs[++index];
          service.SetEngineVariable("ParallelStd", str);
        }
      }
    }

    public string GetInstdormeRioFromEngine()
    {
      EngineModel service = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
      ILoggingService iloggingService = ServiceProvider.ILoggingService;
      try
      {
        string stringVariable = service.Engine.StringVariables[InstdormeRio];
        // Text of 10 characters or fewer is treated as missing; it is logged and null is returned,
        // the same as when reading the variable fails.
        if (stringVariable.Length > 10)
          return stringVariable;
        iloggingService?.Log(LogLevel.Error, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " No content in Engine.", "#L#", nameof (GetInstdormeRioFromEngine));
      }
      catch (Exception ex)
      {
        iloggingService?.Log(LogLevel.Error, ex.ToPrettyString<Exception>(Dormerio.Helper.PrettyException.ExceptionOrder.Ascending, 4), "#L#", nameof (GetInstdormeRioFromEngine));
      }
      return (string) null;
    }

    public bool ApplyPlan(
      InstallationViewModel installationViewModel,
      CompareLocalstdNetmgrpath compare)
    {
      ILoggingService iloggingService = ServiceProvider.ILoggingService;
      PlanModel service1 = ServiceProvider.Current.GetService<PlanModel>(ErrorAction.Exception);
      // Reset on every call; only Required asks the plan model for the local or parallel program
      // removal.
      service1.Uninstall = Uninstall.Unset;
      if (compare == CompareLocalstdNetmgrpath.Required)
        service1.Uninstall = Uninstall.LocalOrParallelPrg;
      string plan = this.GetPlan(compare);
      // For Prepared, the option groups are rebuilt with 'M' from the stored detection pairs, and
      // the plan model is recalculated for Modify before the reinstall plan runs.
      if (compare == CompareLocalstdNetmgrpath.Prepared)
      {
        RootViewModel rootViewModel = ServiceProvider.RootViewModel;
        List<Tuple<UsageType, int>> installationOptionFromEngine = MultiPassModel.GetInstallationOptionFromEngine();
        rootViewModel.CalcInstallationOptionGroupEntries('M', installationOptionFromEngine);
        FeatureViewModel featureViewModel = ServiceProvider.FeatureViewModel;
        featureViewModel.CalculatePlanModel(LaunchAction.Modify, false);
        PlanModel service2 = ServiceProvider.Current.GetService<PlanModel>(ErrorAction.Exception);
      }
      // With no plan text, or when ReadIniFromText gives null, the apply flags stay unset and
      // false is returned, so a later pass may try again.
      if (!string.IsNullOrWhiteSpace(plan))
      {
        Plan plan1 = Plan.ReadIniFromText(plan);
        if (plan1 != null)
        {
          installationViewModel.RunPlanByMultiPass(plan1);
          if (compare == CompareLocalstdNetmgrpath.Prepared)
            this.planApplyOnPrepared = true;
          else if (compare == CompareLocalstdNetmgrpath.Required)
            this.planApplyOnRequired = true;
          return true;
        }
      }
      iloggingService.Log(LogLevel.Standard, string.Format("{0} ({1}) failed due to getting no plan.", (object) (MethodBase.GetCurrentMethod()?.Name ?? "?"), (object) compare), "#L#", nameof (ApplyPlan));
      return false;
    }

    public string GetPlan(CompareLocalstdNetmgrpath compare)
    {
      ILoggingService iloggingService = ServiceProvider.ILoggingService;
      // Required returns the in-memory removal plan and Prepared returns the engine-stored
      // reinstall plan. LocalIsGood, Final and NotInstalled need no plan. Unknown and any other
      // value, such as Error, leave the switch and are logged.
      switch (compare)
      {
        case CompareLocalstdNetmgrpath.LocalIsGood:
        case CompareLocalstdNetmgrpath.Final:
        case CompareLocalstdNetmgrpath.NotInstalled:
          return (string) null;
        case CompareLocalstdNetmgrpath.Required:
          return this.uninstdormeRio;
        case CompareLocalstdNetmgrpath.Prepared:
          return this.GetInstdormeRioFromEngine();
        case CompareLocalstdNetmgrpath.Unknown:
          break;
      }
      iloggingService.Log(LogLevel.Error, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " can't handle unkown CompareLocalstdWithNetmanagerxmlpath.", "#L#", nameof (GetPlan));
      return (string) null;
    }

    public bool CalculatePlansAndStoreInEngineVariable()
    {
      Tuple<string, string> forInstallation = this.CalcPlansForInstallation();
      string item1 = forInstallation.Item1;
      string item2 = forInstallation.Item2;
      EngineModel service = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
      bool flag1 = string.IsNullOrWhiteSpace(item1);
      bool flag2 = string.IsNullOrWhiteSpace(item2);
      // Succeeds when either plan is non-blank. CalcPlansForInstallation returns both or neither,
      // so in practice both are stored together.
      if (!flag2 || !flag1)
      {
        this.uninstdormeRio = forInstallation.Item1;
        // The reinstall plan goes into the engine, while the removal plan stays in the field.
        service.SetEngineVariable(InstdormeRio, forInstallation.Item2);
        return true;
      }
      ILoggingService iloggingService = ServiceProvider.ILoggingService;
      iloggingService.Log(LogLevel.Error, string.Format("{0} failed due to U:{1} I:{2}.", (object) (MethodBase.GetCurrentMethod()?.Name ?? "?"), (object) flag1, (object) flag2), "#L#", nameof (CalculatePlansAndStoreInEngineVariable));
      return false;
    }

    private Tuple<string, string> CalcPlansForInstallation()
    {
      ILoggingService iloggingService = ServiceProvider.ILoggingService;
      DormerioServices service = ServiceProvider.Current.GetService<DormerioServices>(ErrorAction.Exception);
      // The removal plan is built from the real location, leaves always-local regions unrequested
      // and marks std-like regions absent.
      Plan plan1 = this.BuildPlan(false);
      if (plan1 != null)
      {
        plan1.ApplyRequestToRegion(RegionTraits.AlwaysLocal, RequestState.None);
        plan1.ApplyRequestToRegion(RegionTraits.StdLike, RequestState.Absent);
        string str1 = plan1.WriteIni();
        // The reinstall plan is built with LocationPrg simulated and gets the same two requests.
        // Std-like regions that have features are then requested present, after the general absent
        // request.
        Plan plan2 = this.BuildPlan(true);
        if (plan2 != null)
        {
          plan2.ApplyRequestToRegion(RegionTraits.AlwaysLocal, RequestState.None);
          plan2.ApplyRequestToRegion(RegionTraits.StdLike, RequestState.Absent);
          plan2.ApplyRequestToRegion(RegionTraits.StdLike | RegionTraits.HasFeatures, RequestState.Present);
          string str2 = plan2.WriteIni();
          return Tuple.Create<string, string>(str1, str2);
        }
        iloggingService.Log(LogLevel.Error, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " No install plan.", "#L#", nameof (CalcPlansForInstallation));
      }
      else
        iloggingService.Log(LogLevel.Standard, (MethodBase.GetCurrentMethod()?.Name ?? "?") + " No uninstall plan - Probably because there are related packages.", "#L#", nameof (CalcPlansForInstallation));
      // If either plan is missing, both strings come back empty, which
      // CalculatePlansAndStoreInEngineVariable treats as failure.
      return Tuple.Create<string, string>(string.Empty, string.Empty);
    }

    private Plan BuildPlan(bool locationPrg)
    {
      ILoggingService iloggingService = ServiceProvider.ILoggingService;
      DetectionModel service1 = ServiceProvider.Current.GetService<DetectionModel>(ErrorAction.Exception);
      RootViewModel service2 = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
      PathViewModel service3 = ServiceProvider.Current.GetService<PathViewModel>(ErrorAction.Exception);
      // The simulation flag is on only while CalculatePlanModel runs and is reset right after, so
      // later plan calculations see the real location.
      service3.MultiPassModelSimulatesLocationPrg = locationPrg;
      FeatureViewModel service4 = ServiceProvider.Current.GetService<FeatureViewModel>(ErrorAction.Exception);
      service4.CalculatePlanModel(LaunchAction.Modify, true);
      service3.MultiPassModelSimulatesLocationPrg = false;
      PlanModel service5 = ServiceProvider.Current.GetService<PlanModel>(ErrorAction.Exception);
      // The MSI paths are derived from PathPrgMsi: with "D:\Prg" they become "D:\Prg\Aow",
      // "D:\Prg\Std", "D:\Prg\Mod", and the net path is "D:\Prg" itself.
      if (locationPrg)
      {
        service5.Amd.Add("LocationPrg");
        service5.PathAowMsi = Path.Combine(service5.PathPrgMsi, "Aow");
        service5.PathStdMsi = Path.Combine(service5.PathPrgMsi, "Std");
        service5.PathModMsi = Path.Combine(service5.PathPrgMsi, "Mod");
        service5.PathNetMsi = service5.PathPrgMsi;
      }
      Plan plan = Plan.ReadPlanModel(service5);
      // The root default country is made capitalized, for example "ABC" becomes "Abc", so it
      // matches the last three characters of six-character package keys; an empty value throws
      // here.
      string str1 = plan.RootDefaultCountry[0].ToString() + plan.RootDefaultCountry.Substring(1).ToLower();
      List<string> supporedPackages = PlanPbc.GetSupportedPackage().ToList<string>();
      // Only present packages outside the supported package list contribute features.
      string[] array1 = service1.Data.Where<KeyValuePair<string, PackageData>>((Func<KeyValuePair<string, PackageData>, bool>) (p => p.Value.PackageState == PackageState.Present && !supporedPackages.Contains(p.Key))).Select<KeyValuePair<string, PackageData>, string>((Func<KeyValuePair<string, PackageData>, string>) (p => p.Key)).ToArray<string>();
      IEnumerable<string> source1 = ((IEnumerable<string>) array1).Where<string>((Func<string, bool>) (p => p.Length == 3));
      IEnumerable<string> source2 = ((IEnumerable<string>) array1).Where<string>((Func<string, bool>) (p => p.Length == 6 && p.Substring(3, 3) != str1));
      IEnumerable<string> source3 = ((IEnumerable<string>) array1).Where<string>((Func<string, bool>) (p => p.Length == 6 && p.Substring(3, 3) == str1));
      // Three-character region keys are processed first, then foreign-country keys, then
      // default-country keys. This way GeneralFeat is filled before the default-country pass,
      // which excludes features already listed there.
      foreach (string packageKey in source1.Concat<string>(source2).Concat<string>(source3).ToArray<string>())
      {
        string input = packageKey;
        // A six-character key is a region (first three characters) plus a country (last three);
        // here the country differs from the root default.
        if (input.Length == 6 && input.Substring(3, 3) != str1)
        {
          FeatureCountryOfRegion featureCountryOfRegion = plan.Collection[input.Substring(0, 3)];
          Dictionary<string, FeatureState> featureStates = service1.Data[input].FeatureStates;
          foreach (string str2 in featureStates.Keys)
          {
            if (str2.Substring(0, 3) == "Ctr" && featureStates[str2] == FeatureState.Local)
            {
              // For a local feature starting with "Ctr", characters 4 to 6 are taken as the
              // country, for example "Ctr.Qrs" gives "Qrs"; the name must have at least seven
              // characters.
              string str3 = str2.Substring(4, 3);
              if (!featureCountryOfRegion.Country.Contains(str3))
              {
                iloggingService.Log(LogLevel.Debug, "Add " + str3 + " to region " + input.Substring(0, 3), "#L#", nameof (BuildPlan));
                featureCountryOfRegion.Country.Add(str3);
                continue;
              }
              iloggingService.Log(LogLevel.Debug, "Ignore " + str3 + " to region " + input.Substring(0, 3), "#L#", nameof (BuildPlan));
              continue;
            }
            if (featureStates[str2] == FeatureState.Local)
            {
              // "Ext.Reg" is never added as a general feature of a foreign-country package.
              if (str2 == "Ext.Reg")
              {
                iloggingService.Log(LogLevel.Debug, "Skip Add " + str2 + " as general in region " + input.Substring(0, 3), "#L#", nameof (BuildPlan));
                continue;
              }
              iloggingService.Log(LogLevel.Debug, "Add " + str2 + " as general in region " + input.Substring(0, 3), "#L#", nameof (BuildPlan));
              featureCountryOfRegion.GeneralFeat.Add(str2);
              continue;
            }
            iloggingService.Log(LogLevel.Debug, "Ignore " + str2 + " of " + input, "#L#", nameof (BuildPlan));
          }
        }
        else if (input.Length == 6 && input.Substring(3, 3) == str1)
        {
          FeatureCountryOfRegion featureCountryOfRegion = plan.Collection[input.Substring(0, 3)];
          Dictionary<string, FeatureState> featureStates = service1.Data[input].FeatureStates;
          foreach (string key in featureStates.Keys)
          {
            // Default features are the local ones that are neither country features nor already
            // general in the region.
            if (featureStates[key] == FeatureState.Local && key.Substring(0, 3) != "Ctr" && !featureCountryOfRegion.GeneralFeat.Contains(key))
            {
              iloggingService.Log(LogLevel.Debug, "Add " + key + " as default in region " + input.Substring(0, 3), "#L#", nameof (BuildPlan));
              featureCountryOfRegion.DefaultFeat.Add(key);
            }
          }
          // The default country is added in upper case, for example "Abc" becomes "ABC", and only
          // once per region.
          if (service1.Data[input].PackageState == PackageState.Present && !featureCountryOfRegion.Country.Contains(str1.ToUpper()))
            featureCountryOfRegion.Country.Add(str1.ToUpper());
        }
        else if (input.Length == 3)
        {
          // A bare region key adds each of its local features to GeneralFeat once.
          FeatureCountryOfRegion featureCountryOfRegion = plan.Collection[input];
          Dictionary<string, FeatureState> featureStates = service1.Data[input].FeatureStates;
          foreach (string key in featureStates.Keys)
          {
            if (featureStates[key] == FeatureState.Local)
            {
              if (!featureCountryOfRegion.GeneralFeat.Contains(key))
              {
                iloggingService.Log(LogLevel.Debug, "Add " + key + " as general in region " + input, "#L#", nameof (BuildPlan));
                featureCountryOfRegion.GeneralFeat.Add(key);
              }
              else
                iloggingService.Log(LogLevel.Debug, "Ignore " + key + " since already added.", "#L#", nameof (BuildPlan));
            }
            else
              iloggingService.Log(LogLevel.Debug, "Ignore " + key + " in region " + input + " due to feature state.", "#L#", nameof (BuildPlan));
          }
        }
        else
          iloggingService.Log(LogLevel.Debug, "Ignore " + input + " due being unexpected.", "#L#", nameof (BuildPlan));
      }
      return plan;
    }
  }
}
