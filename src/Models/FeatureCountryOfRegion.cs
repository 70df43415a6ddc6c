/*
 * Describes one named collection of countries or cultures and the features to apply for them, read
 * from and written to an INI section named Collection_ plus the name. ReadKeyValues parses the
 * section's key values into the country list, the apply rules and two case-insensitive feature
 * sets, and WriteKeyValues writes them back in a form ReadKeyValues accepts. PackageIds and
 * PackageCountryId turn the country list into package ids, CalcCountryFeatures turns one package
 * id back into the feature set to apply, and RemoveBlindKeys drops features that are not in a
 * given list of known keys.
 */
using Dormerio.Enums;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Nini.Ini;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Dormerio.Models
{
  [DebuggerDisplay("{DebuggerDisplay,nq}")]
  public class FeatureCountryOfRegion
  {
    /// <summary>
    /// Defaults: apply all features, request nothing when present, apply when absent, avoid the
    /// cache, and start with an empty country list and empty feature sets compared ignoring case.
    /// </summary>
    public FeatureCountryOfRegion(string name)
    {
      this.Name = name;
      ApplyFeature = ApplyType.All;
      AtPresent = RequestState.None;
      Country = new List<string>();
      GeneralFeat = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
      DefaultFeat = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
      AtAbsent = true;
      AvoidFromCache = true;
    }

    /// <summary>
    /// Shared by every instance and readable only inside the class, where only DebuggerDisplay
    /// reads it.
    /// </summary>
    public static bool IsUninstallAll { private get; set; }

    #region Properties
    /// <summary>
    /// Get the Collection's Name
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Get or Set the Value for Apply when Feature in not installed
    /// </summary>
    public bool AtAbsent { get; set; }

    /// <summary>
    /// Get or Set the Value to Avoid from CacheFolder
    /// </summary>
    public bool AvoidFromCache { get; set; }

    /// <summary>
    /// Get the Value of Features will Apply without considering the local installed Features
    /// </summary>
    public ApplyType ApplyFeature { get; private set; }

    /// <summary>
    /// Get or Set the Value need to apply Installation or Uninstallation or Nothing
    /// </summary>
    public RequestState AtPresent { get; set; }

    /// <summary>
    /// Get or Set the list of Country and Cultures
    /// </summary>
    public List<string> Country { get; set; }

    /// <summary>
    /// Get or Set the List of Features to Apply
    /// </summary>
    public HashSet<string> GeneralFeat { get; private set; }

    /// <summary>
    /// Get or Set the List of Feature to Apply if using Default Countires
    /// </summary>
    public HashSet<string> DefaultFeat { get; private set; }

    /// <summary>
    /// Transform Country list to what Package name will be
    /// </summary>
    /// <remarks>PRQ_en-US / JRE64x8u333</remarks>
    public string[] PackageIds
    {
      get
      {
        // For the PRQ collection, ids get underscores around the name, e.g. en-US gives
        // _PRQ_en-US; otherwise the name is simply prefixed, e.g. JRE with 64x8u333 gives
        // JRE64x8u333.
        if (this.Name == "PRQ")
        {
          return this.Country.Select(i => "_" + this.Name + "_" + i).ToArray();
        }
        return this.Country.Select(i => this.Name + i).ToArray();
      }
    }

    public string[] PackageCountryId
    {
      get
      {
        // Entries longer than one character get an upper-case first letter and the rest in lower
        // case, e.g. en-US becomes En-us and then _PRQ_En-us; single-character entries stay as
        // they are.
        IEnumerable<string> t = this.Country.Select(p => p.Length > 1 ? p.Substring(0, 1).ToUpper() + p.Substring(1).ToLower() : p);
        if (this.Name == "PRQ")
        {
          return t.Select(i => "_" + this.Name + "_" + i).ToArray();
        }
        return t.Select(i => this.Name + i).ToArray();
      }
    }

    private string DebuggerDisplay
    {
      get
      {
        var ret = new List<string>();
        if (this.Country.Count == 0)
        {
          ret.Add("C:None");
        }
        else
        if (this.Country.Count > 0)
        {
          ret.Add($"C:{this.Country.First()}+{this.Country.Count - 1}");
        }
        if (this.DefaultFeat.Count == 0)
        {
          ret.Add("DF:None");
        }
        else
        if (this.DefaultFeat.Count > 0)
        {
          ret.Add($"DF:{this.DefaultFeat.First()}+{this.DefaultFeat.Count - 1}");
        }
        if (this.GeneralFeat.Count == 0)
        {
          ret.Add("GF:None");
        }
        else
        if (this.GeneralFeat.Count > 0)
        {
          ret.Add($"GF:{this.GeneralFeat.First()}+{this.GeneralFeat.Count - 1}");
        }
        ret.Add($"@Abs:{(this.AtAbsent ? 'Y' : 'n')}");
        ret.Add($"@Pre:{this.AtPresent.ToString().Substring(0, 3)}");
        ret.Add($"@IUA:{(FeatureCountryOfRegion.IsUninstallAll ? 'Y' : 'n')}");
        return string.Join(" ", ret);
      }
    }
    #endregion Properties

    #region Methods
    /// <summary>
    /// Takes the country from the package id and adds Ctr. plus that country when it is not blank.
    /// It adds DefaultFeat only when the country equals defaultCountry ignoring case, and it always
    /// adds GeneralFeat. Example: name Lang, package Langde-DE and default de-DE give Ctr.de-DE
    /// plus both feature sets.
    /// </summary>
    public HashSet<string> CalcCountryFeatures(string packageName, string defaultCountry)
    {
      var countryCulture = this.GetCountryFromPackage(packageName);

      var ret = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      if (!string.IsNullOrWhiteSpace(countryCulture))
      {
        ret.Add("Ctr." + countryCulture);
      }

      if (string.Compare(countryCulture, defaultCountry, StringComparison.InvariantCultureIgnoreCase) == 0)
      {
        foreach (var entry in this.DefaultFeat)
        {
          ret.Add(entry);
        }
      }

      foreach (var entry in this.GeneralFeat)
      {
        ret.Add(entry);
      }
      return ret;
    }

    #region Ini File routines
    public void WriteKeyValues(IniWriter output)
    {
      // Entries are indented two more than the current level, and the old indentation is restored
      // at the end.
      int prevLevel = output.Indentation;
      output.WriteSection($"Collection_{this.Name}");
      output.Indentation = prevLevel + 2;
      // A list holding one blank entry is written as Empty, which ReadKeyValues turns back into
      // one empty entry; an empty list writes an empty value.
      if (this.Country.Count == 1 && string.IsNullOrWhiteSpace(this.Country[0]))
      {
        output.WriteKey("Country", "Empty");
      }
      else
      {
        output.WriteKey("Country", string.Join(" ", this.Country));
      }
      output.WriteKey("ApplyAbsent", this.AtAbsent ? "Present" : "None");
      // Only these four states are written; ForceAbsent, set by SetInstallationOptionToAbsent,
      // leaves the key out.
      if (this.AtPresent == RequestState.None || this.AtPresent == RequestState.Absent || this.AtPresent == RequestState.Repair || this.AtPresent == RequestState.Present)
      {
        output.WriteKey("ApplyPresent", this.AtPresent.ToString());
      }
      output.WriteKey("Feature", string.Join(" ", this.GeneralFeat));
      output.WriteKey("Default", string.Join(" ", this.DefaultFeat));
      // Inverse of the ApplyCache parsing: true writes Present and false writes Cache.
      output.WriteKey("ApplyCache", this.AvoidFromCache ? "Present" : "Cache");
      output.WriteKey("ApplyFeature", this.ApplyFeature.ToString());
      output.Indentation = prevLevel;
    }

    /// <summary>
    /// Country replaces the whole list, while Feature and Default entries are added to the sets
    /// already held.
    /// </summary>
    public void ReadKeyValues(Dictionary<string, string> keyValue)
    {
      // Collection_PRQ
      //   Country=en-US
      //   ApplyAbsent=Present
      //   ApplyFeature=All
      //   ApplyPresent=Present
      //   Feature= OnlyK
      //   Default= OnlyS F ReturnS QUERY
      //   ApplyCache=Present
      Plan.IfKeyInDictDo("Country", keyValue, (values) =>
      {
        if (values == "Empty")
        {
          this.Country = new List<string> { string.Empty };
        }
        else
        {
          var items = values.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
          this.Country = items.ToList();
        }
      });
      Plan.IfKeyInDictDo("ApplyFeature", keyValue, (values) =>
      {
        // Any value starting with Fix, e.g. Fixed as WriteKeyValues writes it, selects Fixed;
        // every other value selects All.
        if (values.StartsWith("Fix", StringComparison.InvariantCultureIgnoreCase))
        {
          this.ApplyFeature = ApplyType.Fixed;
        }
        else
        {
          this.ApplyFeature = ApplyType.All;
        }
      });
      Plan.IfKeyInDictDo("ApplyPresent", keyValue, (values) =>
      {
        // Matching is by case-insensitive prefix, so presentX still means Present; a value
        // matching none of the four throws, as ApplyAbsent and ApplyCache do below.
        if (values.StartsWith("None", StringComparison.InvariantCultureIgnoreCase))
        {
          this.AtPresent = RequestState.None;
        }
        else
        if (values.StartsWith("Repair", StringComparison.InvariantCultureIgnoreCase))
        {
          this.AtPresent = RequestState.Repair;
        }
        else
        if (values.StartsWith("Present", StringComparison.InvariantCultureIgnoreCase))
        {
          this.AtPresent = RequestState.Present;
        }
        else
        if (values.StartsWith("Absent", StringComparison.InvariantCultureIgnoreCase))
        {
          this.AtPresent = RequestState.Absent;
        }
        else
        {
          throw new Exception($"Unknown ApplyPresent value - {values}");
        }
      });
      Plan.IfKeyInDictDo("ApplyAbsent", keyValue, (values) =>
      {
        if (values.StartsWith("None", StringComparison.InvariantCultureIgnoreCase))
        {
          this.AtAbsent = false;
        }
        else
        if (values.StartsWith("Present", StringComparison.InvariantCultureIgnoreCase))
        {
          this.AtAbsent = true;
        }
        else
        {
          throw new Exception($"Unknown ApplyAbsent value - {values}");
        }
      });
      Plan.IfKeyInDictDo("ApplyCache", keyValue, (values) =>
      {
        if (values.StartsWith("Cache", StringComparison.InvariantCultureIgnoreCase))
        {
          this.AvoidFromCache = false;
        }
        else
        if (values.StartsWith("Present", StringComparison.InvariantCultureIgnoreCase))
        {
          this.AvoidFromCache = true;
        }
        else
        {
          throw new Exception($"Unknown ApplyCache value - {values}");
        }
      });
      var listFeatures = new List<string>();
      Plan.IfKeyInDictDo("Feature", keyValue, (values) =>
      {
        // Split on spaces with empty parts dropped, so Feature= OnlyK yields the single feature
        // OnlyK.
        var items = values.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        listFeatures.AddRange(items);
      });
      Plan.IfMKeyInDictDo("Feature*", keyValue, (values, prefix) =>
      {
        var items = values.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Items from keys matching Feature* have the prefix the helper passes prepended to each
        // name.
        listFeatures.AddRange(items.Select(feature => prefix + feature));
      });
      // Contains is checked before Add, and the set's comparer also ignores duplicates that differ
      // only in case.
      foreach (var item in listFeatures)
      {
        if (!this.GeneralFeat.Contains(item))
        {
          this.GeneralFeat.Add(item);
        }
      }

      var listDefaults = new List<string>();
      Plan.IfKeyInDictDo("Default", keyValue, (values) =>
      {
        var items = values.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        listDefaults.AddRange(items);
      });
      Plan.IfMKeyInDictDo("Default*", keyValue, (values, prefix) =>
      {
        var items = values.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        listDefaults.AddRange(items.Select(feature => prefix + feature));
      });
      foreach (var item in listDefaults)
      {
        if (!this.DefaultFeat.Contains(item))
        {
          this.DefaultFeat.Add(item);
        }
      }
    }
    #endregion Ini File routines

    /// <summary>
    /// Requests forced removal and turns off both applying when absent and avoiding the cache.
    /// </summary>
    public void SetInstallationOptionToAbsent()
    {
      this.AtPresent = RequestState.ForceAbsent;
      this.AtAbsent = false;
      this.AvoidFromCache = false;
    }

    /// <summary>
    /// Sets the present request to Present and turns off both applying when absent and avoiding the
    /// cache.
    /// </summary>
    public void SetInstallationOperationsToNone()
    {
      this.AtPresent = RequestState.Present;
      this.AtAbsent = false;
      this.AvoidFromCache = false;
    }

    /// <summary>
    /// Remove Spare Keys
    /// </summary>
    /// <param name="usedKeys"></param>
    /// <returns>space separated list of bad keys removed</returns>
    public string RemoveBlindKeys(string[] usedKeys)
    {
      // Removals are collected first because a HashSet cannot change while it is being enumerated.
      var removeKeys = new List<string>();
      var builder = new System.Text.StringBuilder();
      foreach (var item in this.GeneralFeat)
      {
        // Known keys are compared ordinally, ignoring case. Example: GeneralFeat {A, B},
        // DefaultFeat {C} and usedKeys {a} remove B and C and return "B C".
        if (!usedKeys.Contains(item, StringComparer.OrdinalIgnoreCase))
        {
          if (builder.Length != 0) { builder.Append(' '); }
          builder.Append(item);
          removeKeys.Add(item);
        }
      }
      foreach (var item in removeKeys)
      {
        this.GeneralFeat.Remove(item);
      }
      removeKeys.Clear();
      foreach (var item in this.DefaultFeat)
      {
        if (!usedKeys.Contains(item, StringComparer.OrdinalIgnoreCase))
        {
          if (builder.Length != 0) { builder.Append(' '); }
          builder.Append(item);
          removeKeys.Add(item);
        }
      }
      foreach (var item in removeKeys)
      {
        this.DefaultFeat.Remove(item);
      }
      return builder.ToString();
    }

    /// <summary>
    /// Strips the collection name when the id starts with it (a case-sensitive StartsWith) and
    /// otherwise returns the whole id, e.g. name JRE and id JRE64x8u333 give 64x8u333.
    /// </summary>
    private string GetCountryFromPackage(string packageId)
    {
      return packageId.StartsWith(this.Name) ? packageId.Substring(this.Name.Length) : packageId;
    }

    #endregion Methods
  }
}
