/*
 * Holds the installer's default country and default language and builds one selectable row per
 * supported country and language. The constructor guesses defaults from the machine's location and
 * current culture and passes them to Initialize, which creates the rows. EngagingServiceHandler
 * must run before ReadCountryPreselection, because it records the PreSelection.Ini path that the
 * reader parses into a map from country to preselected tags.
 * ApplyCountryPreselectionToStringViewModel pushes that map into the rows for the current default
 * country. ReadPrevious, ReadSettings and GetLanguageCountryForSettings carry choices in from a
 * previous installation and to and from the Settings signal, while the upgrade mode decides
 * whether the defaults may change at all.
 */
namespace Dormerio.ViewModels
{
  using Helper;
  using Models;
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using Enums;
  using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
  using Nini.Ini;
  using System.Reflection;
  using System.Text;
  using System.Collections;
  using Contracts;

  /// <summary>
  /// Hold current set of options regarding language and country of installation
  /// </summary>
  public class LocalizationViewModel : Microsoft.Tools.WindowsInstallerXml.UX.PropertyNotifyBase, IServiceUser
  {
    private string defaultLanguage;
    private string defaultCountry;
    /// <summary>
    /// Language read from the configuration in EngagingServiceHandler, or DefaultLanguage when the
    /// configuration yields nothing.
    /// </summary>
    private string registryDefaultDormerioLanguage;
    public const string SettingsLanguagePrefix = "Language.";
    public const string SettingsCountryPrefix = "Country.";
    /// <summary>
    /// Maps a country section name from PreSelection.Ini, or "Default", to the prefixed tags listed
    /// in that section; it stays empty when no file was found.
    /// </summary>
    private readonly Dictionary<string, string[]> mapCountry2Options;
    /// <summary>
    /// Stays empty unless EngagingServiceHandler finds PreSelection.Ini, and
    /// ReadCountryPreselection does nothing while it is empty.
    /// </summary>
    private string fullNameOfPreSelection = string.Empty;

    /// <summary>
    /// Set by ReadSettings when the Settings signal names a known default; it makes
    /// DefaultLanguageModify or DefaultCountryModify return false.
    /// </summary>
    private bool defaultLanguageBySetting = false;
    private bool defaultCountryBySetting = false;

    private IDetectionService DetectionService
    {
      get;
    } = ServiceProvider.Current.GetService<IDetectionService>(ErrorAction.Exception);

    /// <summary>
    /// Requested with ErrorAction.Exception while the instance is being built, before the
    /// constructor body runs; FindDefaultLanguage reads installed packages from it.
    /// </summary>
    private DetectionModel DetectionModel
    {
      get;
    } = ServiceProvider.Current.GetService<DetectionModel>(ErrorAction.Exception);

    public LocalizationViewModel()
    {
      this.fullNameOfPreSelection = string.Empty;

      string iso2 = RegionAndLanguageHelper.GetMachineCurrentLocation(Enums.SysGeoType.GeoIso2);
      // Table entries are compared upper-case elsewhere, so the result is upper-cased; a location
      // missing from the two-letter table falls back to "eng" and becomes "ENG".
      string defaultCountryDormerio = this.ConvertIso3166_1A2ToDormerioCountry(iso2, "eng").ToUpperInvariant();
      CultureInfo currentCulture = CultureInfo.CurrentCulture;
      string defaultLanguageDormerio = this.ConvertIso639_1ToDormerioLanguage(currentCulture.TwoLetterISOLanguageName, "eng").ToUpperInvariant();

      this.NonDefaultCountries = new HashSet<string>();

      // Initialize runs before mapCountry2Options is assigned; this works only because the
      // DefaultCountry setter it calls never reads the map.
      this.Initialize(defaultCountryDormerio, defaultLanguageDormerio);

      this.mapCountry2Options = new Dictionary<string, string[]>();
    }

    public event EventHandler<EventUsageTypeArgs> SelectionChanged;

    /// <summary>
    /// Builds a new list sorted by display text on every access, so the index of a row can change
    /// between calls.
    /// </summary>
    public List<StringViewModel> Countries => StringViewModel.GetAllOfSpecificUsageType(UsageType.Country).OrderBy(c => c.Content).ToList();

    public string DefaultCountry
    {
      // In DataCopy or Upgrade mode the previous installation's country wins over the field, and
      // during the SettingsSetup sub-flow there is no default at all (null). Without both
      // services, for example during construction, the field is returned.
      get
      {
        RootViewModel rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Null);
        PreviousDormerioViewModel may = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Null);
        if (rvm == null || may == null) return this.defaultCountry;
        switch (rvm.UpgradeViewRadio)
        {
          case UpgradeOption.DataCopy:
          case UpgradeOption.Upgrade:
            if (rvm.CurrentSubFlow == FlowDescription.SettingsSetup) return null;
            return may.Country;

          default:
            return this.defaultCountry;
        }
      }

      set
      {
        RootViewModel rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Null);
        PreviousDormerioViewModel may = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Null);
        // Without both services the value is stored unchecked; this is the path the constructor
        // takes.
        if (rvm == null || may == null) { this.defaultCountry = value; return; }
        switch (rvm.UpgradeViewRadio)
        {
          case UpgradeOption.DataCopy:
          case UpgradeOption.Upgrade:
            throw new InvalidOperationException("Cant set country in Upgrade.");
          default:
            break;
        }
        // Only an exact, case-sensitive tag of an existing row is accepted; for example "aut" is
        // rejected when the row tag is "AUT".
        foreach (StringViewModel country in this.Countries)
        {
          if (value == country.Tag)
          {
            this.defaultCountry = country.Tag;
            return;
          }
        }
        throw new ArgumentException("Unknown country " + value);
      }
    }

    public StringViewModel DefaultCountryObject
    {
      get
      {
        StringViewModel result = null;
        string dct = this.DefaultCountry;
        if (dct != null)
        {
          foreach (StringViewModel country in this.Countries)
          {
            if (country.Tag == dct)
            {
              result = country;
              break;
            }
          }

          // Writes the resolved tag back to the field, so in Upgrade mode reading this property
          // copies the previous installation's country into defaultCountry, for example "AUT"
          // replacing "DEU".
          if (result != null)
          {
            if (this.defaultCountry != result.Tag)
            {
              this.defaultCountry = result.Tag;
            }
          }
        }
        return result;
      }
      set
      {
        // Skips the checks of the DefaultCountry setter and then reapplies the preselection for
        // the new country.
        this.defaultCountry = value.Tag;
        this.ApplyCountryPreselectionToStringViewModel();
      }
    }

    public bool DefaultCountryModify
    {
      get
      {
        // Services are read without a null check, so this property needs RootViewModel to be
        // registered.
        UpgradeOption uo = ServiceProvider.RootViewModel.UpgradeViewRadio;
        FlowDescription fd = ServiceProvider.RootViewModel.CurrentSubFlow;
        if (this.defaultCountryBySetting) return false;
        switch (uo)
        {
          case UpgradeOption.DataCopy:
          case UpgradeOption.Upgrade:
            return false;
          default:
            break;
        }

        switch (fd)
        {
          case FlowDescription.Layout:
          case FlowDescription.Modify:
          case FlowDescription.Repair:
          case FlowDescription.Uninstall:
            return false;

          default:
            return true;

        }
      }
    }

    /// <summary>
    /// Starts empty; ApplySelectedTagToHashSet can keep it in step with the row selections, and
    /// PlanModel hands it on as Ctr.
    /// </summary>
    public HashSet<string> NonDefaultCountries { get; private set; }

    public string DefaultLanguage
    {
      // Resolves the same way as DefaultCountry: previous language in DataCopy or Upgrade, null
      // during SettingsSetup in those modes, the field otherwise.
      get
      {
        RootViewModel rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Null);
        PreviousDormerioViewModel may = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Null);
        if (rvm == null || may == null) return this.defaultLanguage;
        switch (rvm.UpgradeViewRadio)
        {
          case UpgradeOption.DataCopy:
          case UpgradeOption.Upgrade:
            if (rvm.CurrentSubFlow == FlowDescription.SettingsSetup) return null;
            return may.Language;

          default:
            return this.defaultLanguage;
        }
      }

      set
      {
        RootViewModel rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Null);
        PreviousDormerioViewModel may = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Null);
        if (rvm == null || may == null) { this.defaultLanguage = value; return; }
        switch (rvm.UpgradeViewRadio)
        {
          case UpgradeOption.DataCopy:
          case UpgradeOption.Upgrade:
            throw new InvalidOperationException("Cant set language in Upgrade.");
          default:
            break;
        }
        foreach (StringViewModel language in this.Languages)
        {
          if (value == language.Tag)
          {
            this.defaultLanguage = language.Tag;
            return;
          }
        }
        throw new ArgumentException("Unknown language " + value);
      }
    }
    
    public StringViewModel DefaultLanguageObject
    {
      get
      {
        StringViewModel result = null;
        string dlg = this.DefaultLanguage;
        if (dlg != null)
        {
          foreach (StringViewModel language in this.Languages)
          {
            if (language.Tag == dlg)
            {
              result = language;
              break;
            }
          }

          if (result != null)
          {
            // Writes the resolved tag back to the field, just as DefaultCountryObject does.
            if (this.defaultLanguage != result.Tag)
            {
              this.defaultLanguage = result.Tag;
            }
          }
        }
        return result;
      }
      // Unlike the DefaultCountryObject setter, this one does not reapply any preselection.
      set => this.defaultLanguage = value.Tag;
    }

    public bool DefaultLanguageModify
    {
      get
      {
        UpgradeOption uo = ServiceProvider.RootViewModel.UpgradeViewRadio;
        FlowDescription fd = ServiceProvider.RootViewModel.CurrentSubFlow;
        if (this.defaultLanguageBySetting) return false;
        switch (uo)
        {
          case UpgradeOption.DataCopy:
          case UpgradeOption.Upgrade:
            return false;
          default:
            break;
        }

        switch (fd)
        {
          case FlowDescription.Layout:
          case FlowDescription.Modify:
          case FlowDescription.Repair:
          case FlowDescription.Uninstall:
            return false;

          default:
            return true;

        }
      }
    }

    public string RegistryDefaultLanguage => this.registryDefaultDormerioLanguage;

    public List<StringViewModel> Languages => StringViewModel.GetAllOfSpecificUsageType(UsageType.Language).OrderBy(l => l.Content).ToList();

    /// <summary>
    /// Built anew on each access from the current defaults, so in Upgrade mode it carries the
    /// previous installation's values.
    /// </summary>
    public PlanModel PlanModel => new PlanModel
    {
      Country = this.DefaultCountry,
      Rpl = this.DefaultLanguage,
      Ctr = this.NonDefaultCountries,
    };

    /// <summary>
    /// Returns a new array on each access; entries are upper-case, so callers upper-case before
    /// testing membership.
    /// </summary>
    public static string[] CountriesExistingInDormerio => new string[]
    {
      "DEU","ENG","POL","TCH","SLK","UNG","RUS","HRV","RUM","GRC","TRK","BUL","ITA","SPA","FRA","HOL","SVN","CHN","JPN","PRT","BEL","SWI","AUT","USA","KOR","BRA","AUS","CAN","VNM",
      "YUG","MEX"
    };

    /// <summary>
    /// Languages listed here get no row in Initialize, and a default language found here is
    /// replaced by "ENG".
    /// </summary>
    private string[] ExcludeListOfLanguages => new string[]
    {
      "DAN","USA","MAK","ITU","LVA","EST","UKR","SWE","FIN","NOR","KOR","LTU"
    };

    public static string ConvertDormerioCountry3ToIso2Country(string country3, string fallback) // helper
    {
      // The three-letter table is matched in lower case, and the two-letter table at the same
      // index gives the result, so both arrays must stay parallel.
      string c3 = country3.ToLower();
      for (uint iso = 0; iso < GlobalIncludes__ObvoNia_UtilityLanguage.Countries.Format_3Letter.Length; iso++)
      {
        if (c3 == GlobalIncludes__ObvoNia_UtilityLanguage.Countries.Format_3Letter[iso])
        {
          return GlobalIncludes__ObvoNia_UtilityLanguage.Countries.Format_2Letter[iso];
        }
      }
      return fallback;
    }

    public static int String3ToInt(string str)
    {
      // Packs up to four ASCII characters into an int: the string is padded with zero bytes, and
      // BitConverter reads the first four bytes in machine byte order. For "ENG" the bytes are
      // those three letters followed by one zero byte.
      ASCIIEncoding asciiEncoding = new ASCIIEncoding();
      byte[] charString = asciiEncoding.GetBytes(str.PadRight(4,'\0'));
      int returnvalue = BitConverter.ToInt32(charString, 0);

      return returnvalue;
    }

    public static string String3FromInt(int val)
    {
      byte[] intBytes = BitConverter.GetBytes(val);
      ASCIIEncoding asciiEncoding = new ASCIIEncoding();
      // Reverses String3ToInt; the trailing zero padding is trimmed, so a three-letter tag comes
      // back with its original three characters.
      string returnvalue = asciiEncoding.GetString(intBytes).TrimEnd(new char[] { '\0' });

      return returnvalue;
    }

    public static bool CheckCountry3(string ctr)
    {
      // Null or any length other than 3 is rejected before the case-insensitive lookup, so "aut"
      // passes and "AUTS" does not.
      if (ctr != null && ctr.Length == 3)
      {
        var ctrUpper = ctr.ToUpperInvariant();
        return CountriesExistingInDormerio.Contains(ctrUpper);
      }
      else
      {
        return false;
      }
    }

    public void EngagingServiceHandler(ServiceProvider sp)
    {
      EngineModel em = sp.GetService<EngineModel>(ErrorAction.Exception);
      // The file is looked for only in the engine's working directory; if it is missing, the path
      // stays empty and no preselection is read later.
      string possibleIni = Path.Combine(em.WorkingDirectory, "PreSelection.Ini");
      if (File.Exists(possibleIni))
      {
        this.fullNameOfPreSelection = possibleIni;
      }

      DormerioServices u = ServiceProvider.Current.GetService<DormerioServices>(ErrorAction.Exception);
      EngineModel mo4 = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
      this.registryDefaultDormerioLanguage = DormerioServices.ReadLanguageFromSettings(u?.Configuration);
      if (string.IsNullOrEmpty(this.registryDefaultDormerioLanguage))
      {
        // Falls back to the current default, which in Upgrade mode is the previous installation's
        // language and during SettingsSetup may be null.
        this.registryDefaultDormerioLanguage = this.DefaultLanguage;
      }
    }

    public void EngagingViewModelHandler(ServiceProvider sp)
    {
    }

    public void ClosingServiceHandler()
    {
    }

    public void ReadCountryPreselection()
    {
      // In case of Studentswebsite will not load setup.ini at all but needed informatao for country-language dependency
      string fullname = this.fullNameOfPreSelection;
      if (!string.IsNullOrEmpty(fullname))
      {
        // Sections are parsed in MySQL style, so keys may appear without values; only key names
        // are used below.
        IniDocument iniDocument = new IniDocument(fullname, IniFileType.MysqlStyle);
        IniSectionCollection iniSections = iniDocument.Sections;
        for (int i = 0; i < iniSections.Count; i++)
        {
          List<string> list = new List<string>();
          string country = string.Empty;
          IniSection section = iniSections[i];
          if (section.Name.StartsWith(LocalizationViewModel.SettingsCountryPrefix))
          {
            // A section such as [Country.AUT] yields the key "AUT" unchanged in case, so it
            // matches only a DefaultCountry tag with the same case.
            country = section.Name.Substring(LocalizationViewModel.SettingsCountryPrefix.Length);
          }
          if (section.Name == "Default")
          {
            country = section.Name;
          }
          if (!string.IsNullOrEmpty(country))
          {
            foreach (string key in section.GetKeys())
            {
              if (key.StartsWith(LocalizationViewModel.SettingsLanguagePrefix))
              {
                // Keys are rewritten to the usage-type tag form: "Language.DEU" stays
                // "Language.DEU", "Feature.X" becomes "GeneralFeature.X" and "Vendor.X" becomes
                // "VendorFeature.X".
                list.Add(UsageType.Language.ToString() + "." + key.Substring(LocalizationViewModel.SettingsLanguagePrefix.Length));
              }
              else if (key.StartsWith("Feature."))
              {
                list.Add(UsageType.GeneralFeature.ToString() + "." + key.Substring("Feature.".Length));
              }
              else if (key.StartsWith("Vendor."))
              {
                list.Add(UsageType.VendorFeature.ToString() + "." + key.Substring("Vendor.".Length));
              }
              else if (key.StartsWith("StringViewModel"))
              {
                list.Add(key);
              }
              else
              {
                // Any other key makes the whole file fail, naming the key and file in the message.
                throw new Exception("Not supported " + key + " in " + fullname);
              }
            }
            // Dictionary.Add throws on a repeated country, so running this method a second time on
            // the same instance fails.
            this.mapCountry2Options.Add(country, list.ToArray());
          }
        }
        if (this.mapCountry2Options.ContainsKey("Default"))
        {
          // Tags from the [Default] section are preselected whatever the default country is.
          StringViewModel.SetAlwaysPreselection(this.mapCountry2Options["Default"]);
        }
      }
    }

    public void ApplyCountryPreselectionToStringViewModel()
    {
      string defctr = ServiceProvider.LocalizationViewModel.DefaultCountry;
      // Reads the default through the registered instance; a country without a section gets an
      // empty array, which is still passed on.
      StringViewModel.SetCountryPreselected(this.mapCountry2Options.ContainsKey(defctr) ? this.mapCountry2Options[defctr] : new string[] { });
    }

    public void ApplySelectedTagToHashSet(UsageType ut, HashSet<string> target)
    {
      List<StringViewModel> list = StringViewModel.GetAllOfSpecificUsageType(ut);
      foreach (StringViewModel model in list)
      {
        // Only rows of the given type are synchronised: selected tags are added and unselected
        // ones removed, while tags in target that have no row stay as they are.
        if (model.Selection)
        {
          target.Add(model.Tag);
        }
        else
        {
          target.Remove(model.Tag);
        }
      }
    }

    /// <summary>
    /// Create all rows of Languages and Countries StringViewModels.
    /// However, set the Default values, initially preselected
    /// </summary>
    /// <param name="ctr">Default country as three letter code</param>
    /// <param name="lng">Default language as three letter code</param>
    public void Initialize(string ctr, string lng)
    {
      string g1 = string.Empty;
      string g2 = string.Empty;

      string[] countriesExistingInDormerio = CountriesExistingInDormerio;
      if (!countriesExistingInDormerio.Contains(ctr))
      {
        // Index 1 of CountriesExistingInDormerio is "ENG", so reordering that array changes this
        // fallback.
        ctr = countriesExistingInDormerio[1]; // fallback to ENG
      }

      for (uint iso = 0; iso < GlobalIncludes__ObvoNia_UtilityLanguage.Countries.Format_3Letter.Length; iso++)
      {
        string c3Up = GlobalIncludes__ObvoNia_UtilityLanguage.Countries.Format_3Letter[iso].ToUpperInvariant();
        // Only countries in CountriesExistingInDormerio get a row, whatever the table holds.
        if (countriesExistingInDormerio.Contains(c3Up))
        {
          // must load
          var newCountry = new StringViewModel(UsageType.Country, g1);
          g1 = string.Empty;

          newCountry.Tag = c3Up;
          // Display text is looked up by table index, with a fixed fallback text when none exists.
          newCountry.Content = ModIdDb.GetDisplayText_forCountry_orDefault(iso, "Nem");
          // Every row reports its property changes here, so selection changes can be passed on as
          // SelectionChanged.
          newCountry.PropertyChanged += this.ChangedStringViewModelEventHandler;
        }
      }

      if (this.ExcludeListOfLanguages.Contains(lng))
      {
        lng = "ENG";
      }

      for (uint ling = 0; ling < GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_3Letter.Length; ling++)
      {
        string l3Up = GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_3Letter[ling].ToUpperInvariant();
        int lcid = GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_LcidForDisplay[ling];

        // These two languages use fixed LCIDs instead of the display column of the table.
        if (l3Up.Equals("SER")) { lcid = 31770; }
        else if (l3Up.Equals("ENG")) { lcid = 9; }

        // A culture is built for every table entry, including excluded ones, so an LCID that .NET
        // does not know throws here.
        var ci = new CultureInfo(lcid, false);
        if (!this.ExcludeListOfLanguages.Contains(l3Up))
        {
          // must load
          var newLanguage = new StringViewModel(UsageType.Language, g2);
          g2 = string.Empty;

          newLanguage.Tag = l3Up;
          newLanguage.Content = ci.DisplayName;
          newLanguage.PropertyChanged += this.ChangedStringViewModelEventHandler;
        }
      }

      // These go through the validating setters; if RootViewModel and PreviousDormerioViewModel
      // are registered and the mode is Upgrade or DataCopy, they throw InvalidOperationException.
      if (!string.IsNullOrEmpty(ctr)) this.DefaultCountry = ctr;
      if (!string.IsNullOrEmpty(lng)) this.DefaultLanguage = lng;
    }

    /// <summary>
    /// Previous Dormerio may overwrite initial selections of languages and countries
    /// </summary>
    public void ReadPrevious()
    {
      PreviousDormerioViewModel pavm = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Exception);

      foreach (string country in pavm.NonDefaultCountry)
      {
        // Matching ignores case, so "aut" from the previous installation still marks the "AUT"
        // row.
        StringViewModel svm = this.Countries.FirstOrDefault(model => string.Compare(model.Tag, country, StringComparison.OrdinalIgnoreCase) == 0);
        if (svm != null)
        {
          svm.UpgradeSelection = true;
        }
        else
        {
          // Unknown entries are logged and skipped, so one stale country does not stop the rest.
          ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception).Log(LogLevel.Standard, "Unknown country in Previous: " + country, "#L#");
        }
      }

      foreach (string language in pavm.NonDefaultLanguage)
      {
        StringViewModel svm = this.Languages.FirstOrDefault(model => string.Compare(model.Tag, language, StringComparison.OrdinalIgnoreCase) == 0);
        if (svm != null)
        {
          svm.UpgradeSelection = true;
        }
        else
        {
          ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception).Log(LogLevel.Standard, "Unknown language country in Previous: " + language, "#L#");
        }
      }
    }

    /// <summary>
    /// Settings signal may overwrite the default and may also mark Languages and Countries StringViewModels as immobile
    /// </summary>
    /// <param name="content">Key-Value pairs of content in Settings signal</param>
    /// <param name="la">Launch action; the defaults are applied on LaunchAction.Modify</param>
    public void ReadSettings(Dictionary<string, string> content, LaunchAction la)
    {
      // Default country
      if (la == LaunchAction.Modify && content.ContainsKey("DefaultCountry"))
      {
        string dc = content["DefaultCountry"];
        StringViewModel svm = this.Countries.FirstOrDefault(isvm => string.Compare(isvm.Tag, dc, StringComparison.OrdinalIgnoreCase) == 0);
        if (svm != null)
        {
          // The flag is set before the setter runs, so the default is locked against editing even
          // if the setter then throws.
          this.defaultCountryBySetting = true;
          ServiceProvider.LocalizationViewModel.DefaultCountry = svm.Tag;
        }
        else
        {
          ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception).Log(LogLevel.Standard, "Unknown default country in Settings: " + dc, "#L#");
        }
      }

      // Default language
      if (la == LaunchAction.Modify && content.ContainsKey("DefaultLanguage"))
      {
        string dl = content["DefaultLanguage"];
        StringViewModel svm = this.Languages.FirstOrDefault(isvm => string.Compare(isvm.Tag, dl, StringComparison.OrdinalIgnoreCase) == 0);
        if (svm != null)
        {
          this.defaultLanguageBySetting = true;
          ServiceProvider.LocalizationViewModel.DefaultLanguage = svm.Tag;
        }
        else
        {
          ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception).Log(LogLevel.Standard, "Unknown default language in Settings: " + dl, "#L#");
        }
      }

      // Immobile Languages
      foreach (string key in content.Keys)
      {
        // Only keys of exactly prefix plus three characters count, in any case: "language.deu"
        // marks the DEU row, while "Language.DE" and "Language.DEUX" are ignored. Values are not
        // read.
        if (key.Length == SettingsLanguagePrefix.Length + 3 && key.StartsWith(SettingsLanguagePrefix, StringComparison.InvariantCultureIgnoreCase))
        {
          string lng = key.Substring(SettingsLanguagePrefix.Length);
          foreach (StringViewModel svm in StringViewModel.GetAllOfSpecificUsageType(UsageType.Language).Where(svm => string.Compare(svm.Tag, lng, StringComparison.InvariantCultureIgnoreCase) == 0))
          {
            svm.Immobile = true;
          }
        }
      }

      // Immobile Countries
      foreach (string key in content.Keys)
      {
        if (key.Length == SettingsCountryPrefix.Length + 3 && key.StartsWith(SettingsCountryPrefix, StringComparison.InvariantCultureIgnoreCase))
        {
          string ctr = key.Substring(SettingsCountryPrefix.Length);
          foreach (StringViewModel svm in StringViewModel.GetAllOfSpecificUsageType(UsageType.Country).Where(svm => string.Compare(svm.Tag, ctr, StringComparison.InvariantCultureIgnoreCase) == 0))
          {
            svm.Immobile = true;
          }
        }
      }
    }

    /// <summary>
    /// Write the values into the managed options - e.g. to be consumed by Settings signal
    /// </summary>
    /// <returns>List of KeyValuePairs for Settings signal</returns>
    public List<string> GetLanguageCountryForSettings()
    {
      List<string> list = new List<string>();

      // For any mode other than NewInstallation the list stays empty.
      if (ServiceProvider.RootViewModel.UpgradeViewRadio == UpgradeOption.NewInstallation)
      {
        // Produces entries such as "DefaultCountry=AUT" and "DefaultLanguage=DEU", followed by
        // bare keys such as "Language.DEU" and "Country.AUT" that match the key-only form
        // ReadSettings checks.
        list.Add("DefaultCountry=" + this.DefaultCountry);
        list.Add("DefaultLanguage=" + this.DefaultLanguage);

        IEnumerable<string> selectedLanguages = this.Languages.Where(svm => svm.Selection).Select(svm => svm.Tag);
        IEnumerable<string> prefixedLanguages = selectedLanguages.Select(str => LocalizationViewModel.SettingsLanguagePrefix + str);
        list.AddRange(prefixedLanguages);

        IEnumerable<string> selectedCountries = this.Countries.Where(svm => svm.Selection).Select(svm => svm.Tag);
        IEnumerable<string> prefixedCountries = selectedCountries.Select(str => LocalizationViewModel.SettingsCountryPrefix + str);
        list.AddRange(prefixedCountries);
      }
      return list;
    }

    /// <summary>
    /// Default Country may be set in central installation by Std\Country.ini [Installation] Setup
    /// </summary>
    /// <returns>Default country and default language</returns>
    public Tuple<string, string> GetDefaultCountryLanguage()
    {
      DetectionModel dm = ServiceProvider.Current.GetService<DetectionModel>(ErrorAction.Exception);

      string defaultCountry = this.FindDefaultCountry();
      // The central Country.ini is read only when neither the registry nor the system provides a
      // supported country and a product is installed or an update bundle exists.
      if (defaultCountry == string.Empty && (dm.IsInstalled || dm.BundleFromUpdate != null))
      {
        PathViewModel pvm = ServiceProvider.Current.GetService<PathViewModel>(ErrorAction.Exception);
        string central = pvm.CentralPath;
        string fullname = Path.Combine(central, "Std", "Country.ini");
        if (File.Exists(fullname))
        {
          IniDocument iniCountry = new IniDocument(fullname);
          Dictionary<string, string> dictionary = Plan.ReadKeyValuePairs("Installation", iniCountry);
          string key = "Setup";
          // Any three-character value is accepted here without CheckCountry3, so it may name a
          // country that has no row.
          if (dictionary != null && dictionary.ContainsKey(key) && dictionary[key].Length == 3)
          {
            ILoggingService ls = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);
            if (ls == null) { } else ls.Log(LogLevel.Debug, "Detected country using " + fullname + ".", "#L#");
            defaultCountry = dictionary[key];
          }
        }
      }
      // The language comes only from installed features and is empty when none is found, even if a
      // country was found.
      string defaultLanguage = this.FindDefaultLanguage(DetectionModel);
      return Tuple.Create(defaultCountry, defaultLanguage);
    }

    public static int GetLcidForLanguage(string language)
    {
      ILoggingService logger = ServiceProvider.ILoggingService;
      // The table is searched in lower case; a language that is not found logs an error and yields
      // 1033. The Format_Lcid column is used here, while Initialize reads Format_LcidForDisplay.
      int languageIndex = Array.IndexOf(GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_3Letter, language.ToLowerInvariant());
      if (languageIndex == -1)
      {
        logger.Log(LogLevel.Error, MethodInfo.GetCurrentMethod(), "Can't translate language " + language + " to LCID - Fallback to 1033", "#L#");
        return 1033;
      }

      int result = GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_Lcid[languageIndex];
      return result;
    }

    private string ConvertIso3166_1A2ToDormerioCountry(string iso2, string fallback)
    {
      for (uint iso = 0; iso < GlobalIncludes__ObvoNia_UtilityLanguage.Countries.Format_2Letter.Length; iso++)
      {
        // The comparison is exact and case-sensitive, and the first match in the two-letter table
        // wins.
        if (iso2 == GlobalIncludes__ObvoNia_UtilityLanguage.Countries.Format_2Letter[iso])
        {
          return GlobalIncludes__ObvoNia_UtilityLanguage.Countries.Format_3Letter[iso];
        }
      }
      return fallback;
    }

    private string FindDefaultLanguage(DetectionModel detectionModel)
    {
      string lcidNow = string.Empty;
      // Only packages named "pcc" in any case count; among their features installed locally with a
      // key such as "Rpl.DEU", the three characters after "Rpl." are taken, "Rpl.000" is skipped,
      // and the last match wins.
      foreach (Package package in this.DetectionModel.DataRef.Present)
      {
        if (string.Compare(package.Name, "pcc", StringComparison.InvariantCultureIgnoreCase) == 0)
        {
          foreach (KeyValuePair<string, FeatureState> pair in package.FeatureStates)
          {
            if (pair.Value == FeatureState.Local && pair.Key.StartsWith("Rpl.", StringComparison.InvariantCultureIgnoreCase) && pair.Key != "Rpl.000")
            {
              lcidNow = pair.Key.Substring(4, 3);
            }
          }
        }
      }
      return lcidNow;
    }

    private string FindDefaultCountry()
    {
      LocalMachine lm = ServiceProvider.LocalMachine;
      LocalMachine.LocalizationInformation li = lm.MeasureLocalizationInformation();
      string c3regi = li.RegCountry;
      string c3sys = li.SvCountry;

      // The registry country is preferred over the system one; each must be a supported
      // three-letter code and is returned in the case it was read in.
      if (!string.IsNullOrEmpty(c3regi) && LocalizationViewModel.CheckCountry3(c3regi))
      {
        return c3regi;
      }

      if (!string.IsNullOrEmpty(c3sys) && LocalizationViewModel.CheckCountry3(c3sys))
      {
        return c3sys;
      }

      return string.Empty;
    }

    private string ConvertIso639_1ToDormerioLanguage(string iso, string fallback)
    {
      for (uint iso_i = 0; iso_i < GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_2Letter.Length; iso_i++)
      {
        // Like the country conversion, this matches exactly and case-sensitively, and a miss
        // returns the fallback.
        if (iso == GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_2Letter[iso_i])
        {
          return GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_3Letter[iso_i];
        }
      }
      return fallback;
    }

    private void ChangedStringViewModelEventHandler(object sender, PropertyChangedEventArgs e)
    {
      if (sender is StringViewModel svm)
      {
        // Only a change of Selection on a Language or Country row raises SelectionChanged, and the
        // event carries that row's usage type; all other changes are ignored.
        switch (svm.Type)
        {
          case UsageType.Language:
            switch (e.PropertyName)
            {
              case @"Selection":
                this.SelectionChanged?.Invoke(this, new EventUsageTypeArgs(svm.Type));
                break;
            }
            break;
          case UsageType.Country:
            switch (e.PropertyName)
            {
              case @"Selection":
                this.SelectionChanged?.Invoke(this, new EventUsageTypeArgs(svm.Type));
                break;
            }
            break;
        }
      }
    }
  }
}
