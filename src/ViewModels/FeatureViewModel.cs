/*
 * Holds the installer's feature choices as lists of selectable items and turns them into one
 * shared plan model. The constructor runs Init, which fills the general, vendor, demo and formwork
 * lists and maps each item tag to a PlanModel fragment in planSet. ReadSettings, ReadPrevious and
 * EnableDefaultGeneralFeatures then lock, pre-mark or pre-select items. CalculatePlanModel clears
 * the service-provided PlanModel and merges into it the localization, launch action or
 * previous-install data, selected fragments, excludes, path and misc models. The static
 * GetDetectionSimplification reads the package feature states of an existing installation and
 * reports each recognised option to a handler the caller supplies.
 */
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Helper;
using Dormerio.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Tools.WindowsInstallerXml.UX;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Dormerio.ViewModels
{
  /// <summary>
  /// The item lists are exposed by reference through the read-only properties, so views and callers
  /// change Selection on the same objects that CalculatePlanModel later reads.
  /// </summary>
  public class FeatureViewModel : PropertyNotifyBase
  {
    /// <summary>
    /// Key prefixes shared by ReadSettings, ReadPrevious and GetSelectedOptionsTag. Both formwork
    /// lists write and read the same Formwork. prefix, so one formwork key is matched against both
    /// lists.
    /// </summary>
    public const string SettingsFeaturePrefix = "Feature.";
    public const string SettingsVendorPrefix = "Vendor.";
    public const string SettingsFormworkPrefix = "Formwork.";

    /// <summary>
    /// Item lists filled by Init. General holds ProgramFiles, HelpFiles, TextureFiles, Desktop,
    /// AutoCon and SmartCatalog in that order, while the demo item lives in demos.
    /// </summary>
    private readonly List<Models.StringViewModel> general;
    private readonly List<Models.StringViewModel> vendor;
    /// <summary>
    /// Init adds exactly one item here, and CalculatePlanModel reads demos[0] without checking the
    /// count.
    /// </summary>
    private readonly List<Models.StringViewModel> demos;
    private readonly List<Models.StringViewModel> formworkMeva;
    private readonly List<Models.StringViewModel> formworkPeri;
    /// <summary>
    /// Prerequisite tags that ReadSettings collects and CalculatePlanModel copies into
    /// PlanModel.PrqExclude. Because this is a set, a repeated settings key adds its tag only once.
    /// </summary>
    private readonly HashSet<string> prqExclude;

    /// <summary>
    /// Resolved once, when the instance is built, because a property initializer runs before the
    /// constructor body.
    /// </summary>
    private Models.DetectionModel DetectionModel { get; } = ServiceProvider.Current.GetService<Models.DetectionModel>(ErrorAction.Exception);
    /// <summary>
    /// planSet key for the ARM64 fragment. It is not a UserOption name, so no list item carries it,
    /// and only the processor check in CalculatePlanModel merges it.
    /// </summary>
    public const string FeatureArm = "PrgArm";

    /// <summary>
    /// Maps an item tag (a UserOption name), or FeatureArm, to the PlanModel fragment merged when
    /// that option is chosen. Init adds the entries with Add, so a duplicate tag throws.
    /// CalculatePlanModel also adds the current Rpl into the ProgramFiles, HelpFiles and
    /// TextureFiles fragments, and those additions persist across calls.
    /// </summary>
    private readonly Dictionary<string, Models.PlanModel> planSet = new Dictionary<string, Models.PlanModel>();

    public FeatureViewModel()
    {
      general = new List<Models.StringViewModel>();
      vendor = new List<Models.StringViewModel>();
      demos = new List<Models.StringViewModel>();
      formworkMeva = new List<Models.StringViewModel>();
      formworkPeri = new List<Models.StringViewModel>();
      prqExclude = new HashSet<string>();

      // Init needs the lists created above, since it clears and fills them.
      Init();
    }

    public List<Models.StringViewModel> General { get => general; }
    public List<Models.StringViewModel> Vendor { get => vendor; }
    public List<Models.StringViewModel> Demos { get => demos; }
    public List<Models.StringViewModel> FormworkMeva { get => formworkMeva; }
    public List<Models.StringViewModel> FormworkPeri { get => formworkPeri; }


    /// <summary>
    /// Treats a UserOption with no bits of mask set as a heading. Its items are the other members
    /// that share every bit outside mask with it and have at least one mask bit set. Passing a
    /// value that has a mask bit set throws ArgumentException.
    /// </summary>
    public static UserOption[] GetItemsFromHeading(UserOption cat)
    {
      int value = (int)cat;
      int maskAsInt = (int)UserOption.mask;
      int invMaskAsInt = ~maskAsInt;
      if ((value & maskAsInt) == 0)
      {
        return ((UserOption[])Enum.GetValues(typeof(UserOption))).Where(o => o != UserOption.mask && ((int)o & invMaskAsInt) == ((int)cat & invMaskAsInt) && ((int)o & maskAsInt) != 0).ToArray();
      }
      throw new ArgumentException("Parameter not a category.");
    }

    /// <summary>
    /// Enum.ToString gives the digits of an undefined value, so equal strings mean fd names no
    /// member, and the method throws. A defined name is split at underscores and its first two
    /// parts are joined, with a dot when dot is true. For example, a member named A_B gives "A.B"
    /// or "AB", and any third part is dropped. A name without an underscore makes split[1] throw
    /// IndexOutOfRangeException.
    /// </summary>
    public static string GetFeatureFromDeclaration(int fd, bool dot)
    {
      string s = ((FeatureDeclaration)(fd)).ToString();
      if (fd.ToString() != s)
      {
        string[] split = s.Split('_');
        return dot ? split[0] + "." + split[1] : split[0] + split[1];
      }
      throw new ArgumentException(string.Format("Can not convert {0} to FeatureDeclaration.", fd));
    }

    /// <summary>
    /// Rebuilds the shared PlanModel from scratch on each call: it clears the model, then merges in
    /// a fixed order. emptyMode turns an Install into "UPD" and skips adding Rpl to the language
    /// and help fragments. An unknown launch action throws only on the new-installation path; when
    /// an upgrade option is chosen, insRepMod is merely stored.
    /// </summary>
    public void CalculatePlanModel(LaunchAction insRepMod, bool emptyMode = false)
    {
      var pathVm = ServiceProvider.Current.GetService<PathViewModel>(ErrorAction.Exception);
      var miscVm = ServiceProvider.Current.GetService<MiscViewModel>(ErrorAction.Exception);
      var locVm = ServiceProvider.Current.GetService<LocalizationViewModel>(ErrorAction.Exception);
      var rootVm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
      var prevVm = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Exception);

      var planModel = ServiceProvider.Current.GetService<Models.PlanModel>(ErrorAction.Exception);
      // The model is a shared service instance, so without Clear the choices of an earlier call
      // would remain.
      planModel.Clear();

      // Refreshes the localization tag sets, including the ProgramFiles Lng and HelpFiles Hlp sets
      // in planSet, before the general fragments that hold them are merged further down.
      var eut = new EventUsageTypeArgs(UsageType.Country);
      ChangedLocalizationEventHandler(this, eut);
      eut = new EventUsageTypeArgs(UsageType.Language);
      ChangedLocalizationEventHandler(this, eut);
      planModel.Merge(locVm.PlanModel);
      planModel.InsRepMod = insRepMod;

      // IanType is derived here only when no upgrade or a new installation is chosen. For example,
      // Repair yields "UPD" and also lists each selected vendor in Overwrite.
      if ((rootVm.UpgradeViewRadio == UpgradeOption.None) || (rootVm.UpgradeViewRadio == UpgradeOption.NewInstallation))
      {
        switch(insRepMod)
        {
          case LaunchAction.Install:
            if (emptyMode)
            {
              planModel.IanType = "UPD";
            }
            else
            {
              planModel.IanType = "NEW";
            }
            break;
          case LaunchAction.Repair:
            foreach (var v in Vendor)
            {
              if (v.Selection)
              {
                // Overwrite receives the display Content of the vendor item, not its Tag.
                planModel.Overwrite.Add(v.Content);
              }
            }
            planModel.IanType = "UPD";
            break;
          case LaunchAction.Modify:
            planModel.IanType = "MOD";
            break;
          case LaunchAction.Uninstall:
            planModel.Uninstall = Uninstall.All;
            planModel.IanType = "DEL";
            break;
          case LaunchAction.UpdateReplace:
            planModel.IanType = "UPD";
            break;
          default:
            throw new ArgumentException("Undefined insRepMod");
        }
      }
      else
      {
        // Upgrades take their plan data from the previous installation's model instead of the
        // launch-action switch.
        planModel.Merge(prevVm.PlanModel);
      }
      if (!emptyMode)
      {
        // Rpl is read after the localization merge, so it reflects that model. Adding it to the
        // planSet fragments changes them for every later call as well.
        var rpl = planModel.Rpl;
        planSet[UserOption.ProgramFiles.ToString()].Lng.Add(rpl);
        planSet[UserOption.HelpFiles.ToString()].Hlp.Add(rpl);
        planSet[UserOption.TextureFiles.ToString()].Lng.Add(rpl);
      }

      // add other features
      var localMachine = ServiceProvider.LocalMachine;
      // On ARM64 machines the Prg Arm fragment is added whatever the item selection is.
      if (localMachine.ProcessorArchitectureAsLowerCase().StartsWith("arm64"))
      {
        planModel.Merge(planSet[FeatureArm]);
      }
      foreach (var svm in general)
      {
        if (svm.Selection)
        {
          // Every general tag gets a planSet entry in Init, so the indexer finds it. A general
          // item without an entry would make this throw KeyNotFoundException.
          var m = planSet[svm.Tag];
          planModel.Merge(m);
        }
      }
      // Vendor and formwork items are merged as a one-entry Mod model built from the tag, not
      // taken from planSet, so the formwork fragments defined in Init are not read here.
      foreach (var svm in vendor)
      {
        if (svm.Selection)
        {
          var m = new Models.PlanModel();
          m.Mod.Add(svm.Tag);
          planModel.Merge(m);
        }
      }
      foreach (var svm in formworkMeva)
      {
        if (svm.Selection)
        {
          var m = new Models.PlanModel();
          m.Mod.Add(svm.Tag);
          planModel.Merge(m);
        }
      }
      foreach (var svm in formworkPeri)
      {
        if (svm.Selection)
        {
          var m = new Models.PlanModel();
          m.Mod.Add(svm.Tag);
          planModel.Merge(m);
        }
      }
      // Only the first demo is considered, and ContainsKey guards against a missing fragment.
      if (demos[0].Selection && planSet.ContainsKey(demos[0].Tag))
      {
        var m = planSet[demos[0].Tag];
        planModel.Merge(m);
      }

      // Excludes gathered by ReadSettings are copied after every feature merge.
      foreach (var tag in prqExclude)
      {
        planModel.PrqExclude.Add(tag);
      }

      planModel.Merge(pathVm.PlanModel);
      planModel.Merge(miscVm.PlanModel);
    }

    /// <summary>
    /// Marks items installed by the previous bundle. Settings strings built from that bundle's
    /// packages are matched, ignoring case, against general and vendor tags, and each match gets
    /// UpgradeSelection. Nothing happens when no previous BundleId is known, and formwork items are
    /// left untouched.
    /// </summary>
    public void ReadPrevious()
    {
      var previousVm = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Exception);

      if (!string.IsNullOrEmpty(previousVm.BundleId))
      {
        var planPackages = Models.PreviousDormerioReadFeaturesOfAnInstallation.GetPackagesByBundle(previousVm.BundleId);
        var settings = Models.PreviousDormerioReadFeaturesOfAnInstallation.BuildSettings(planPackages);

        foreach (var k in settings)
        {
          // The suffix must be at least three characters long. With the 8-character "Feature."
          // prefix a key needs 11 or more characters, so "Feature.Desktop" passes and "Feature.AB"
          // is skipped.
          if (k.Length >= (SettingsFeaturePrefix.Length + 3) && k.StartsWith(SettingsFeaturePrefix, StringComparison.InvariantCultureIgnoreCase))
          {
            var f = k.Substring(SettingsFeaturePrefix.Length);
            foreach (var svm in general.Where(svm => string.Compare(svm.Tag, f, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
              svm.UpgradeSelection = true;
            }
          }
        }
        foreach (var k in settings)
        {
          if (k.Length >= (SettingsVendorPrefix.Length + 3) && k.StartsWith(SettingsVendorPrefix, StringComparison.InvariantCultureIgnoreCase))
          {
            var f = k.Substring(SettingsVendorPrefix.Length);
            foreach (var svm in vendor.Where(svm => string.Compare(svm.Tag, f, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
              svm.UpgradeSelection = true;
            }
          }
        }
      }
    }

    /// <summary>
    /// Callback for GetDetectionSimplification. feature carries a String3ToInt country or language
    /// code, or a UserOption value, as an int, depending on option.
    /// </summary>
    public delegate void PlanSetActivator(UsageType option, int feature);

    /// <summary>
    /// Only the keys of content are read; the values are ignored. Each recognised key locks its
    /// item by setting Immobile: Feature. keys match general and demo items, Vendor. keys match
    /// vendor items, and Formwork. keys match both formwork lists. Tag comparison ignores case, and
    /// the three-character minimum suffix applies as in ReadPrevious.
    /// </summary>
    public void ReadSettings(Dictionary<string, string> content)
    {
      foreach (var k in content.Keys)
      {
        if (k.Length >= (SettingsFeaturePrefix.Length + 3) && k.StartsWith(SettingsFeaturePrefix, StringComparison.InvariantCultureIgnoreCase))
        {
          var f = k.Substring(SettingsFeaturePrefix.Length);
          foreach (var svm in general.Where(svm => string.Compare(svm.Tag, f, StringComparison.InvariantCultureIgnoreCase) == 0))
          {
            svm.Immobile = true;
          }
          foreach (var svm in Demos.Where(svm => string.Compare(svm.Tag, f, StringComparison.InvariantCultureIgnoreCase) == 0))
          {
            svm.Immobile = true;
          }
        }
      }
      foreach (var k in content.Keys)
      {
        if (k.Length >= (SettingsVendorPrefix.Length + 3) && k.StartsWith(SettingsVendorPrefix, StringComparison.InvariantCultureIgnoreCase))
        {
          var f = k.Substring(SettingsVendorPrefix.Length);
          foreach (var svm in vendor.Where(svm => string.Compare(svm.Tag, f, StringComparison.InvariantCultureIgnoreCase) == 0))
          {
            svm.Immobile = true;
          }
        }
      }
      foreach (var k in content.Keys)
      {
        if (k.Length >= (SettingsFormworkPrefix.Length + 3) && k.StartsWith(SettingsFormworkPrefix, StringComparison.InvariantCultureIgnoreCase))
        {
          var f = k.Substring(SettingsFormworkPrefix.Length);
          foreach (var svm in formworkMeva.Where(svm => string.Compare(svm.Tag, f, StringComparison.InvariantCultureIgnoreCase) == 0))
          {
            svm.Immobile = true;
          }
          foreach (var svm in formworkPeri.Where(svm => string.Compare(svm.Tag, f, StringComparison.InvariantCultureIgnoreCase) == 0))
          {
            svm.Immobile = true;
          }
        }
      }
      foreach (var k in content.Keys)
      {
        // The key match ignores case, and the exclude it adds is consumed by CalculatePlanModel.
        if (k.ToLowerInvariant() == "exclude.python")
        {
          prqExclude.Add("_PRQ_Python");
        }
      }
    }

    /// <summary>
    /// Produces the same prefixed keys that ReadSettings recognises, in the order general, vendor,
    /// Meva, Peri, so a saved selection can be read back as locks. Demo items are not included. For
    /// example, a selected Desktop item gives "Feature.Desktop".
    /// </summary>
    public List<string> GetSelectedOptionsTag()
    {
      var sGeneral = general.Where(svm => svm.Selection).Select(svm => SettingsFeaturePrefix + svm.Tag).ToList();
      var sVendor = vendor.Where(svm => svm.Selection).Select(svm => SettingsVendorPrefix + svm.Tag).ToList();
      var sMeva = formworkMeva.Where(svm => svm.Selection).Select(svm => SettingsFormworkPrefix + svm.Tag).ToList();
      var sPeri = formworkPeri.Where(svm => svm.Selection).Select(svm => SettingsFormworkPrefix + svm.Tag).ToList();
      return sGeneral.Concat(sVendor).Concat(sMeva).Concat(sPeri).ToList();
    }

    /// <summary>
    /// Selects the general and demo items whose tags match the given names, ignoring case. It does
    /// so only when no settings file is in use and currentFlow is 'N'; in every other case
    /// selections stay as they are. Names with no matching item are skipped.
    /// </summary>
    public void EnableDefaultGeneralFeatures(List<string> generalFeatures, char currentFlow)
    {
      var installationVm = ServiceProvider.Current.GetService<InstallationViewModel>(ErrorAction.Exception);
      if (!installationVm.IsSettingsFileUsed)
      {
        if (currentFlow == 'N')
        {
          foreach (var gf in generalFeatures)
          {
            foreach (var svm in general.Where(svm => string.Compare(svm.Tag, gf, StringComparison.OrdinalIgnoreCase) == 0))
            {
              svm.Selection = true;
            }
          }
          foreach (var gf in generalFeatures)
          {
            foreach (var svm in demos.Where(svm => string.Compare(svm.Tag, gf, StringComparison.OrdinalIgnoreCase) == 0))
            {
              svm.Selection = true;
            }
          }
        }
      }
    }

    /// <summary>
    /// Reads country and language choices from packages whose names begin with "etc", using only
    /// features in the Local state. Country features end in "Ctr", and their first three characters
    /// are the code. Language features carry "Lng" at index 4 and take the code from index 8, so
    /// "Abc.Lng.Xyz" gives "Xyz". Distinct removes codes repeated across packages before
    /// String3ToInt converts them.
    /// </summary>
    static Tuple<UsageType, int>[] GetDetectionSimplificationCountryAndLanguage(IEnumerable<Models.Package> dm)
    {
      var detection = new List<Tuple<UsageType, int>>();
      var etc = dm.Where(p => p.Name.StartsWith("etc"));
      var allFeature = etc.SelectMany(p => p.FeatureStates).ToArray();
      var ctrFeatures = allFeature.Where(f => f.Key.EndsWith("Ctr") && f.Value == FeatureState.Local);
      var ctrAsString3 = ctrFeatures.Select(f => f.Key.Substring(0, 3));
      var ctrAsStringList = ctrAsString3.Distinct().ToList();
      ctrAsStringList.ForEach(ctr => detection.Add(new Tuple<UsageType, int>(UsageType.Country, LocalizationViewModel.String3ToInt(ctr))));

      var lngFeatures = allFeature.Where(f => f.Value == FeatureState.Local && f.Key.Length > 8 && f.Key.Substring(4, 3) == "Lng");
      var lngAsString = lngFeatures.Select(f => f.Key.Substring(8));
      var lngAsStringList = lngAsString.Distinct().ToList();
      lngAsStringList.ForEach(lng => detection.Add(new Tuple<UsageType, int>(UsageType.Language, LocalizationViewModel.String3ToInt(lng))));

      return detection.ToArray();
    }
    // for Feature Vendor and Feature Formwork
    static Tuple<UsageType, int>[] GetDetectionSimplificationMod(IEnumerable<Models.Package> dm)
    {
      // Takes the last segment of Local feature keys shaped X.Mod.Y in present supported packages,
      // so "Abc.Mod.Peikko" gives "Peikko", and looks each one up by name among the Vendor and
      // Formwork heading items. Keys with more or fewer than three segments are ignored. Every
      // formwork match, Peri items included, is reported as FormworkMevaFeature.
      var detection = new List<Tuple<UsageType, int>>();
      var supportedPackage = Models.PlanPbc.GetSupportedPackage();
      var package = dm.Where(p => supportedPackage.Contains(p.Name) && p.PackageState == PackageState.Present);
      var feature = package.SelectMany(p => p.FeatureStates).Where(f => f.Value == FeatureState.Local).Select(f => f.Key);
      var featureMod = feature.Select(s => s.Split('.')).Where(cs => cs.Length == 3 && cs[1] == "Mod").Select(cs => cs[2]);

      string[] allModYouHave = featureMod.Distinct().ToArray();

      var featureVendor = new Dictionary<string, int>();
      foreach (var v in GetItemsFromHeading(UserOption.Vendor))
      {
        featureVendor.Add(v.ToString(), (int)v);
      }
      var featureFormwork = new Dictionary<string, int>();
      foreach (var v in GetItemsFromHeading(UserOption.Formwork))
      {
        featureFormwork.Add(v.ToString(), (int)v);
      }

      // o is read only after a successful TryGetValue, so its initial value never reaches
      // detection.
      int o = 0;
      foreach (var s in allModYouHave)
      {
        if (featureVendor.TryGetValue(s, out o))
        {
          detection.Add(new Tuple<UsageType, int>(UsageType.VendorFeature, o));
        }
        if (featureFormwork.TryGetValue(s, out o))
        {
          detection.Add(new Tuple<UsageType, int>(UsageType.FormworkMevaFeature, o));
        }
      }

      return detection.ToArray();
    }

    /// <summary>
    /// Reports detected options by calling handler once per finding: countries and languages first,
    /// then vendor and formwork mods, then general features. The same option can be reported more
    /// than once; SmartCatalog, for example, comes both from the pea version check and from the
    /// Prg.SmCa feature, so the handler may see repeats.
    /// </summary>
    public static void GetDetectionSimplification(IEnumerable<Models.Package> dm, PlanSetActivator handler)
    {
      var cl = GetDetectionSimplificationCountryAndLanguage(dm);
      foreach (var res in cl)
      {
        handler(res.Item1, res.Item2);
      }

      var gf = GetDetectionSimplificationMod(dm);
      foreach (var res in gf)
      {
        handler(res.Item1, res.Item2);
      }

      var texture = dm.Where(p => p.Name.StartsWith("tex") && p.PackageState == PackageState.Present);
      var textureFeature = texture.SelectMany(p => p.FeatureStates).Where(fs => fs.Value == FeatureState.Local);
      if (textureFeature.Any())
      {
        // Any Local feature in a present package whose name begins with "tex" reports ProgramFiles
        // and TextureFiles combined into one int.
        int res = (int)(UserOption.ProgramFiles | UserOption.TextureFiles);
        handler(UsageType.GeneralFeature, res);
      }

      // cases for general features
      var supportedPackage = Models.PlanPbc.GetSupportedPackage();
      var packages = dm.Where(p => supportedPackage.Contains(p.Name) && p.PackageState == PackageState.Present);
      // The part before the first dot is dropped when it is all upper case, so
      // "ABC.Ext.HelloDormerio" becomes "Ext.HelloDormerio" while "Prg.SmCa" stays whole. All
      // returns true for an empty part, so a key that starts with a dot loses just that dot. The
      // LastIndexOf filter guarantees IndexOf finds a dot.
      var currentInstalledFeatures = packages.SelectMany(p => p.FeatureStates).Where(fs => fs.Value == FeatureState.Local && fs.Key.LastIndexOf('.') >= 0).Select(fs =>
      {
        int separator = fs.Key.IndexOf('.');
        var s = fs.Key.Substring(0, separator);
        return s.All(char.IsUpper) ? fs.Key.Substring(separator + 1) : fs.Key;
      }).ToArray();

      if (currentInstalledFeatures.Contains("Ext.HelloDormerio"))
      {
        handler(UsageType.GeneralFeature, (int)(UserOption.Demos));
      }
      if (currentInstalledFeatures.Contains("Mod.AutoCon"))
      {
        handler(UsageType.GeneralFeature, (int)(UserOption.AutoCon));
      }
      // A pea package is judged by the version recorded for it among the related packages,
      // whatever its state, and Major is ignored. With Minor 54 and Build 20000 the value is 54 ×
      // 65536 + 20000 = 3558944, which is below 3560000, so SmartCatalog is reported. Minor 55
      // gives at least 3604480 and reports nothing.
      if (dm.Any(p => p.Name == "pea"))
      {
        Models.RelatedPackageData relatedPackage;
        if (ServiceProvider.DetectionModel.RelatedPackages.TryGetValue("pea", out relatedPackage))
        {
          int version = relatedPackage.Version.Build + (relatedPackage.Version.Minor * 0x10000);
          if (version < 3560000)
          {
            handler(UsageType.GeneralFeature, (int)(UserOption.SmartCatalog));
          }
        }
      }
      if (currentInstalledFeatures.Contains("Prg.SmCa"))
      {
        handler(UsageType.GeneralFeature, (int)(UserOption.SmartCatalog));
      }
      string[] prec = { "pea", "pcc", "prg" };
      var packagesShortCutDesktop = dm.Where(p => prec.Contains(p.Name) && p.PackageState == PackageState.Present);
      var featureStatesShortCutDesktop = packagesShortCutDesktop.SelectMany(p => p.FeatureStates).Where(fs => fs.Value == FeatureState.Local);
      string[] currentInstalledFeaturesDesktop = featureStatesShortCutDesktop.Select(fs => fs.Key).ToArray();
      // Unlike the general check above, these keys are compared whole, without dropping an
      // upper-case first segment.
      if (currentInstalledFeaturesDesktop.Contains("Reg.ShortCutDesktop"))
      {
        int d = (int)(UserOption.Desktop);
        handler(UsageType.GeneralFeature, d);
      }
      // HelpFiles needs more than one Hlp. feature; a single one reports nothing.
      if (currentInstalledFeaturesDesktop.Count(f => f.StartsWith("Hlp.")) > 1)
      {
        handler(UsageType.GeneralFeature, (int)(UserOption.HelpFiles));
      }
    }

    /// <summary>
    /// Pushes the localization view model's selections into the sets that CalculatePlanModel
    /// merges. Languages go into the ProgramFiles Lng and HelpFiles Hlp fragments of planSet, and
    /// countries go into the view model's own NonDefaultCountries. Other usage types are ignored.
    /// </summary>
    void ChangedLocalizationEventHandler(object sender, EventUsageTypeArgs eut)
    {
      var locVm = ServiceProvider.Current.GetService<LocalizationViewModel>(ErrorAction.Exception);
      switch (eut.UsageType)
      {
        case UsageType.Language:
          {
            locVm.ApplySelectedTagToHashSet(UsageType.Language, planSet[UserOption.ProgramFiles.ToString()].Lng);
            locVm.ApplySelectedTagToHashSet(UsageType.Language, planSet[UserOption.HelpFiles.ToString()].Hlp);
            break;
          }
        case UsageType.Country:
          {
            locVm.ApplySelectedTagToHashSet(UsageType.Country, locVm.NonDefaultCountries);
            break;
          }
        default:
          break;
      }
    }

    /// <summary>
    /// Init subscribes this to PropertyChanged of the general and vendor items; the body is empty,
    /// so those changes cause no work here.
    /// </summary>
    private void ChangedStringViewModelEventHandler(object sender, PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Runs from the constructor. planSet entries are added with Add, so each tag may appear only
    /// once in planSet.
    /// </summary>
    private void Init()
    {
      // Display texts come from resources. The Demos entry here is not read, since the demo item
      // takes Opt_Demos_HalloDormerio instead.
      var generalFeatures = new Dictionary<UserOption, string>
      {
        {UserOption.ProgramFiles, Resources.GeneralFeatures_ProgramFiles},
        {UserOption.HelpFiles, Resources.GeneralFeatures_HelpFiles},
        {UserOption.TextureFiles, Resources.GeneralFeatures_TextureFiles},
        {UserOption.Demos, Resources.GeneralFeatures_Demos},
        {UserOption.Desktop, Resources.GeneralFeatures_Desktop},
        {UserOption.AutoCon, Resources.GeneralFeatures_AutoCon},
        {UserOption.SmartCatalog, Resources.GeneralFeatures_SmartCatalog}
      };

      var vendorFeatures = new Dictionary<UserOption, string>
      {
          { UserOption.Ancon, Resources.VendorFeatures_Ancon },
          { UserOption.Ancotech, Resources.VendorFeatures_Ancotech },
          { UserOption.Armaturis, Resources.VendorFeatures_Armaturis },
          { UserOption.Bartec, Resources.VendorFeatures_Bartec },
          { UserOption.Coupler, Resources.VendorFeatures_Coupler },
          { UserOption.Erico, Resources.VendorFeatures_Erico },
          { UserOption.Filigran, Resources.VendorFeatures_Filigran },
          { UserOption.Halfenhbs, Resources.VendorFeatures_Halfenhbs },
          { UserOption.Hrc, Resources.VendorFeatures_Hrc },
          { UserOption.Leitungskataster, Resources.VendorFeatures_Leitungskataster },
          { UserOption.Lindab, Resources.VendorFeatures_Lindab },
          { UserOption.Peikko, Resources.VendorFeatures_Peikko },
          { UserOption.Philipp, Resources.VendorFeatures_Philipp },
          { UserOption.Reidbar, Resources.VendorFeatures_Reidbar },
          { UserOption.Rolltec, Resources.VendorFeatures_Rolltec },
          { UserOption.Sah, Resources.VendorFeatures_Sah },
          { UserOption.BarSplice, Resources.VendorFeatures_BarSplice },
          { UserOption.DaytonSuperior, Resources.VendorFeatures_DaytonSuperior },
          { UserOption.Splice, Resources.VendorFeatures_Splice },
          { UserOption.Schoeck, Resources.VendorFeatures_Schoeck },
          { UserOption.CrBe1, Resources.VendorFeatures_CrBe1 },
          { UserOption.CrBe2, Resources.VendorFeatures_CrBe2 }
      };

      var formworkFeaturesMvOwn = new Dictionary<UserOption, string>
      {
        {UserOption.Meva1, Resources.FormworkFeature_Meva1},
        {UserOption.Meva2, Resources.FormworkFeature_Meva2}
      };
      var formworkFeaturesPeri = new Dictionary<UserOption, string>
      {
        {UserOption.Peri1, Resources.FormworkFeature_Peri1},
        {UserOption.Peri2, Resources.FormworkFeature_Peri2},
        {UserOption.Peri3, Resources.FormworkFeature_Peri3}
      };

      Models.PlanModel pm = null;

      general.Clear();

      // ProgramFiles starts selected and marked for upgrade, and it is hidden, so its core
      // fragment is merged by default.
      var stringViewModel = new Models.StringViewModel(UsageType.GeneralFeature, "")
      {
        Tag = UserOption.ProgramFiles.ToString(),
        Content = generalFeatures[UserOption.ProgramFiles],
        Selection = true,
        UpgradeSelection = true,
        VisibilityEnabled = false
      };
      stringViewModel.PropertyChanged += ChangedStringViewModelEventHandler;
      general.Add(stringViewModel);

      // Each DefineFeature call passes a group name and a space-separated list of members for that
      // group.
      pm = new Models.PlanModel();
      pm.DefineFeature("Com", "Typelib Exe Dll All");
      pm.DefineFeature("Ext", "Path Directory Reg");
      pm.DefineFeature("Hlp", "000");
      pm.DefineFeature("Hot", "000");
      pm.DefineFeature("Pcc", "000 Adobe Font Schema Prg Reg");
      pm.DefineFeature("Prg", "3rd Exe Bew Dll Lead Icon Extension Cire");
      pm.DefineFeature("Reg", "Path Shortcut Extension");
      pm.DefineFeature("Mod", "Bft");
      planSet.Add(stringViewModel.Tag, pm);

      // Kept under FeatureArm rather than a list tag, so only the ARM64 check merges it.
      pm = new Models.PlanModel();
      pm.DefineFeature("Prg", "Arm");
      planSet.Add(FeatureArm, pm);

      stringViewModel = new Models.StringViewModel(UsageType.GeneralFeature, "");
      stringViewModel.Tag = UserOption.HelpFiles.ToString();
      stringViewModel.Content = generalFeatures[UserOption.HelpFiles];
      stringViewModel.PropertyChanged += ChangedStringViewModelEventHandler;
      general.Add(stringViewModel);

      // Starts empty. Its Hlp set is filled later by the localization handler and by the Rpl step
      // in CalculatePlanModel.
      pm = new Models.PlanModel();
      planSet.Add(stringViewModel.Tag, pm);

      stringViewModel = new Models.StringViewModel(UsageType.GeneralFeature, "");
      stringViewModel.Tag = UserOption.TextureFiles.ToString();
      stringViewModel.Content = generalFeatures[UserOption.TextureFiles];
      stringViewModel.PropertyChanged += ChangedStringViewModelEventHandler;
      general.Add(stringViewModel);

      pm = new Models.PlanModel();
      pm.DefineFeature("Mod", "Texturen");
      planSet.Add(stringViewModel.Tag, pm);

      stringViewModel = new Models.StringViewModel(UsageType.GeneralFeature, "");
      stringViewModel.DifferentFromPrevious = true;
      stringViewModel.Tag = UserOption.Desktop.ToString();
      stringViewModel.Content = generalFeatures[UserOption.Desktop];
      stringViewModel.PropertyChanged += ChangedStringViewModelEventHandler;
      general.Add(stringViewModel);

      pm = new Models.PlanModel();
      pm.DefineFeature("Reg", "ShortCutDesktop");
      planSet.Add(stringViewModel.Tag, pm);

      stringViewModel = new Models.StringViewModel(UsageType.GeneralFeature, "");
      stringViewModel.Tag = UserOption.AutoCon.ToString();
      stringViewModel.Content = generalFeatures[UserOption.AutoCon];
      stringViewModel.PropertyChanged += ChangedStringViewModelEventHandler;
      general.Add(stringViewModel);

      pm = new Models.PlanModel();
      pm.DefineFeature("Nfp", "Sds2Api");
      pm.DefineFeature("Mod", "AutoCon");
      planSet.Add(stringViewModel.Tag, pm);

      stringViewModel = new Models.StringViewModel(UsageType.GeneralFeature, "");
      stringViewModel.Tag = UserOption.SmartCatalog.ToString();
      stringViewModel.Content = generalFeatures[UserOption.SmartCatalog];
      stringViewModel.PropertyChanged += ChangedStringViewModelEventHandler;
      general.Add(stringViewModel);

      pm = new Models.PlanModel();
      pm.DefineFeature("Prg", "SmCa");
      planSet.Add(stringViewModel.Tag, pm);

      // Vendors whose resource text is empty get no item, so they can be neither selected, locked
      // by settings nor matched by ReadPrevious or detection callers.
      vendor.Clear();
      foreach (var vf in vendorFeatures)
      {
        if (vf.Value.Length > 0)
        {
          var vendorViewModel = new Models.StringViewModel(UsageType.VendorFeature, "")
          {
            Content = vf.Value,
            Tag = vf.Key.ToString(),
          };
          vendorViewModel.PropertyChanged += ChangedStringViewModelEventHandler;
          vendor.Add(vendorViewModel);
        }
      }

      // The single demo item. CalculatePlanModel merges its HelloDormerio fragment when demos[0]
      // is selected, and detection reports it back through the Ext.HelloDormerio feature.
      var demo = new Models.StringViewModel(UsageType.GeneralFeature, "")
      {
        Content = Resources.Opt_Demos_HalloDormerio,
        CanChangeSelection = true,
        Tag = UserOption.Demos.ToString(),
        DifferentFromPrevious = true
      };
      pm = new Models.PlanModel();
      pm.DefineFeature("Ext", "HelloDormerio");
      planSet.Add(demo.Tag, pm);
      demos.Add(demo);

      // Formwork items keep planSet fragments named after their Mod tag, while CalculatePlanModel
      // builds its own Mod entry from the tag instead of reading these.
      var formworkMeva1 = new Models.StringViewModel(UsageType.FormworkMevaFeature, "")
      {
        Content = formworkFeaturesMvOwn[UserOption.Meva1],
        CanChangeSelection = true,
        Tag = UserOption.Meva1.ToString()
      };
      pm = new Models.PlanModel();
      pm.DefineFeature("Mod", "Meva1");
      planSet.Add(formworkMeva1.Tag, pm);
      formworkMeva.Add(formworkMeva1);

      var formworkMeva2 = new Models.StringViewModel(UsageType.FormworkMevaFeature, "")
      {
        Content = formworkFeaturesMvOwn[UserOption.Meva2],
        CanChangeSelection = true,
        Tag = UserOption.Meva2.ToString()
      };
      pm = new Models.PlanModel();
      pm.DefineFeature("Mod", "Meva2");
      planSet.Add(formworkMeva2.Tag, pm);
      formworkMeva.Add(formworkMeva2);

      var formworkPeri1 = new Models.StringViewModel(UsageType.FormworkPeriFeature, "")
      {
        Content = formworkFeaturesPeri[UserOption.Peri1],
        CanChangeSelection = true,
        Tag = UserOption.Peri1.ToString()
      };
      pm = new Models.PlanModel();
      pm.DefineFeature("Mod", "Peri1");
      planSet.Add(formworkPeri1.Tag, pm);
      formworkPeri.Add(formworkPeri1);

      var formworkPeri2 = new Models.StringViewModel(UsageType.FormworkPeriFeature, "")
      {
        Content = formworkFeaturesPeri[UserOption.Peri2],
        CanChangeSelection = true,
        Tag = UserOption.Peri2.ToString()
      };
      pm = new Models.PlanModel();
      pm.DefineFeature("Mod", "Peri2");
      planSet.Add(formworkPeri2.Tag, pm);
      formworkPeri.Add(formworkPeri2);

      var formworkPeri3 = new Models.StringViewModel(UsageType.FormworkPeriFeature, "")
      {
        Content = formworkFeaturesPeri[UserOption.Peri3],
        CanChangeSelection = true,
        Tag = UserOption.Peri3.ToString()
      };
      pm = new Models.PlanModel();
      pm.DefineFeature("Mod", "Peri3");
      planSet.Add(formworkPeri3.Tag, pm);
      formworkPeri.Add(formworkPeri3);
    }
  }
}
