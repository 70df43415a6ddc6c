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
  public partial class MultiPassModel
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

    public static void DetectInstalledOptionsAndStoreInEngineVariable()
    {
      List<Tuple<UsageType, int>> selection = new List<Tuple<UsageType, int>>();
      // The callback collects one (UsageType, int) pair for each detected option of the present
      // data.
      FeatureViewModel.GetDetectionSimplification(ServiceProvider.DetectionModel.DataRef.Present, (c, f) => selection.Add(Tuple.Create(c, f)));
      // Flattens the pairs into alternating numbers: pairs (2,5) and (1,0) become "2,5,1,0", which
      // GetInstallationOptionFromEngine splits back into pairs.
      int[] numbers = new int[selection.Count * 2];
      for (int index = 0; index < selection.Count; ++index)
      {
        numbers[index * 2] = (int) selection[index].Item1;
        numbers[index * 2 + 1] = selection[index].Item2;
      }
      ServiceProvider.EngineModel.SetEngineVariable(DetectionPlan, string.Join(",", numbers));
    }

    public static void ClearMultipassReinstdormeRioFromEngine()
    {
      ServiceProvider.EngineModel.SetEngineVariable(InstdormeRio, string.Empty);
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
        string[] numbers = stringVariable.Split(',');
        // Steps by two: the even item is the UsageType, the odd item is its number.
        for (int index = 0; index < numbers.Length; index += 2)
        {
          UsageType key = (UsageType) int.Parse(numbers[index]);
          int number = int.Parse(numbers[index + 1]);
          installationOptionFromEngine.Add(Tuple.Create(key, number));
        }
      }
      return installationOptionFromEngine;
    }

  }
}
