/*
 * Holds what was detected about a bundle's packages and answers lookups against the bootstrapper
 * application data XML. Package states live in the Data and Prereq dictionaries and related
 * products in RelatedPackages; Clear empties these three and resets IsInstalled. The XML is shared
 * through a static setter and must be assigned before GetBundleId or either lookup runs. The two
 * lookups parse every WixPackageProperties element into a per-instance dictionary on first use and
 * answer from it afterwards. AreFeaturesInstalledForPackage compares a wanted feature set against
 * the feature states stored in Data.
 */
using Dormerio.Contracts;
using Dormerio.Helper;
using Dormerio.Helper.PrettyException;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Dormerio.Models
{
  public class DetectionModel
  {
    #region Fields

    /// <summary>
    /// Shared by all instances; set only through BootstrapperApplicationData and read by
    /// GetBundleId and both lookup caches.
    /// </summary>
    private static XElement bootstrapperApplicationData;
    /// <summary>
    /// Package id to ProductCode cache, filled on the first GetProductCodeOfPackageId call; while
    /// it stays empty, each call scans the XML again.
    /// </summary>
    private readonly Dictionary<string, string> packageProductCodeOfBootstrapperApplicationData;
    /// <summary>
    /// Package id to display name cache, filled the same way by GetDisplayNameOfPackageId.
    /// </summary>
    private readonly Dictionary<string, string> packageDisplayname;

    #endregion Fields

    #region Constructor

    public DetectionModel()
    {
      this.Data = new Dictionary<string, PackageData>();
      this.Prereq = new Dictionary<string, PackageData>();
      this.RelatedPackages = new Dictionary<string, RelatedPackageData>();
      this.BundlePreviousDormerio = new List<RelatedBundleInformation>();
      this.packageProductCodeOfBootstrapperApplicationData = new Dictionary<string, string>();
      this.packageDisplayname = new Dictionary<string, string>();
    }

    #endregion Constructor

    #region Properties

    /// <summary>
    /// Matches the ids FeatureCountryOfRegion.PackageIds builds for a collection named PRQ, e.g.
    /// country en-US gives _PRQ_en-US.
    /// </summary>
    public static string PrerequisitePrefix { get { return "_PRQ_"; } }

    public static string NetFxPrefix { get { return "NetFx"; } }

    public static string SkipMagic2 { get { return "SDS2"; } }

    /// <summary>
    /// Write-only; the value replaces the XML for every instance, but caches the lookups have
    /// already filled are not rebuilt.
    /// </summary>
    public static XElement BootstrapperApplicationData { set { bootstrapperApplicationData = value; } }

    public Dictionary<string, PackageData> Data { get; private set; }

    /// <summary>
    /// A new wrapper around the live Data dictionary is created on every read.
    /// </summary>
    public Refurbished DataRef { get { return new Refurbished(Data); } }

    public Dictionary<string, PackageData> Prereq { get; private set; }

    public Refurbished PrereqRef { get { return new Refurbished(Prereq); } }

    public Dictionary<string, RelatedPackageData> RelatedPackages { get; private set; }

    public RelatedBundleInformation BundleFromUpdate { get; set; }

    public List<RelatedBundleInformation> BundlePreviousDormerio { get; }

    public bool HasFailureTest { get; private set; }

    public bool IsInstalled { get; private set; }

    /// <summary>
    /// Resolved from the service provider on each read.
    /// </summary>
    private ILoggingService LoggingService { get { return ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception); } }

    #endregion Properties

    #region public Methods

    /// <summary>
    /// Returns the Id attribute of the first child node of the XML when that node is an element. A
    /// null document, a first node that is text or a comment, or a missing Id all end in an
    /// InvalidOperationException whose Data records whether the document was set and which
    /// attribute was searched.
    /// </summary>
    public static string GetBundleId()
    {
      string query = "Id";
      object firstNode = bootstrapperApplicationData?.FirstNode;
      if (firstNode is XElement candidate)
      {
        XAttribute idAttribute = candidate.Attributes().FirstOrDefault(a => a.Name == query);
        if (idAttribute != null)
          return idAttribute.Value;
      }
      // Unknown
      var exc = new InvalidOperationException();
      exc.Data.Add("bootstrapperApplicationData", bootstrapperApplicationData == null ? "Null" : "NotNull");
      exc.Data.Add("query", query);
      throw exc;
    }

    public void Clear()
    {
      this.Data.Clear();
      this.Prereq.Clear();
      this.RelatedPackages.Clear();
      // BundlePreviousDormerio, BundleFromUpdate, HasFailureTest and the lookup caches are left as
      // they are.
      this.SetIsInstalled(false);
    }

    public void SetHasFailureTest(bool hasFailureTest)
    {
      this.HasFailureTest = hasFailureTest;
    }

    public void SetIsInstalled(bool installed)
    {
      this.IsInstalled = installed;
    }

    public string GetProductCodeOfPackageId(string packageId)
    {
      if (this.packageProductCodeOfBootstrapperApplicationData.Count == 0)
      {
        XElement doc = bootstrapperApplicationData;
        XNamespace ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
        // Each WixPackageProperties element in the BootstrapperApplicationData namespace, at any
        // depth, supplies one entry.
        foreach (XElement element in doc.Descendants(ns + "WixPackageProperties"))
        {
          string query = string.Empty;
          string package = string.Empty;
          // A missing Package attribute throws on .Value and a repeated package id throws on Add;
          // both are caught and logged below, so the scan moves on to the next element, while a
          // missing ProductCode just skips the element.
          try
          {
            package = element.Attribute("Package").Value;
            query = "ProductCode";
            XAttribute idAttribute = element.Attributes().FirstOrDefault(a => a.Name == query);
            if (idAttribute != null)
            {
              this.packageProductCodeOfBootstrapperApplicationData.Add(package, idAttribute.Value);
            }
          }
          catch (Exception exc)
          {
            // Attribute Package or ProductCode missing.
            exc.Data.Add("BootstrapperApplicationData", bootstrapperApplicationData == null ? "Null" : "Available.");
            exc.Data.Add("query", query);
            exc.Data.Add("packageId", packageId);
            var ILoggingService = ServiceProvider.ILoggingService;
            ILoggingService.Log(LogLevel.Error, MethodBase.GetCurrentMethod(), $"Lookup.{ exc.ToPrettyString(ExceptionOrder.Ascending, 4) }", "#L#");
          }
        }
      }
      // Unknown ids give null, unlike the display-name lookup, which falls back to the id.
      if (this.packageProductCodeOfBootstrapperApplicationData.ContainsKey(packageId)) { return this.packageProductCodeOfBootstrapperApplicationData[packageId]; }
      return null;
    }

    public string GetDisplayNameOfPackageId(string packageId)
    {
      if (this.packageDisplayname.Count == 0)
      {
        XElement doc = bootstrapperApplicationData;
        XNamespace ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
        foreach (XElement element in doc.Descendants(ns + "WixPackageProperties"))
        {
          string package = string.Empty;
          string displayName = string.Empty;
          try
          {
            package = element.Attribute("Package").Value;
            // An element without DisplayName throws here and is logged and skipped, so its package
            // later falls back to its id.
            displayName = element.Attribute("DisplayName").Value;
            this.packageDisplayname.Add(package, displayName);
          }
          catch (Exception exc)
          {
            exc.Data.Add("BootstrapperApplicationData", bootstrapperApplicationData == null ? "Null" : "Available.");
            exc.Data.Add("package", package);
            exc.Data.Add("displayName", displayName);
            var ILoggingService = ServiceProvider.ILoggingService;
            ILoggingService.Log(LogLevel.Error, MethodBase.GetCurrentMethod(), $"Lookup.{ exc.ToPrettyString(ExceptionOrder.Ascending, 4) }", "#L#");
          }
        }
      }
      if (this.packageDisplayname.ContainsKey(packageId))
      {
        return this.packageDisplayname[packageId];
      }
      // Ids with no cached name return the id itself.
      return packageId;
    }

    /// <summary>
    /// Returns true only when the package is Present, every wanted feature is installed locally and
    /// no other feature is; an id missing from Data throws. Example: features {A} with states
    /// A=Local, B=Absent gives true, while B=Local gives false.
    /// </summary>
    public bool AreFeaturesInstalledForPackage(HashSet<string> features, string packageId, bool missingFeature = false)
    {
      if (this.Data.ContainsKey(packageId))
      {
        var data = this.Data[packageId];
        bool installVersionCheck = false; // empty packages give true, use true for version compare
        switch (data.PackageState)
        {
          case PackageState.Present: installVersionCheck = true; break;
          case PackageState.Absent: break;
          case PackageState.Cached: break;
          case PackageState.Obsolete: break;
          case PackageState.Unknown: break;
          case PackageState.Superseded: break;
        }
        // Every state except Present ends the check with false.
        if (!installVersionCheck) { return false; }

        // Check listed Features
        bool checkFeature = true;
        // A stored state other than Local stops the loop with false; a wanted feature with no
        // stored state makes the result follow missingFeature (false by default) without stopping
        // the loop.
        foreach (var featureName in features)
        {
          if (data.FeatureStates.ContainsKey(featureName))
          {
            if (data.FeatureStates[featureName] != FeatureState.Local)
            {
              checkFeature = false; // Feature was None / Absent - mismatch
              break;
            }
          }
          else
          {
            // Feature name is missing
            checkFeature = missingFeature; // This should not happen...
          }
        }
        if (!checkFeature) { return false; }

        // Check any other Feature
        string[] foundFeatures = data.FeatureStates.Keys.ToArray();
        // Second pass: any feature outside the wanted set that is Local means more is installed
        // than was asked for.
        foreach (var featureName in foundFeatures)
        {
          if (!features.Contains(featureName))
          {
            if (data.FeatureStates[featureName] == FeatureState.Local)
            {
              checkFeature = false; // Feature was None / Absent - mismatch
              break;
            }
          }
        }
        return checkFeature;
      }
      else
      {
        // ERROR
        throw new Exception($"In DetectionModel's data the packageId {packageId} is not found.");
      }
    }

    /// <summary>
    /// Builds one Package per related product, keyed by the dictionary key, always marked Present,
    /// with the state measured on the local machine for its ProductCode.
    /// </summary>
    public List<Package> ConvertRelatedPackageToListOfPackage()
    {
      var localMachine = ServiceProvider.LocalMachine;
      var packageList = new List<Package>();
      foreach (var relatedPackage in this.RelatedPackages)
      {

        var localRootstate = localMachine.MeasureProductCode(relatedPackage.Value.ProductCode);

        var packageData = new PackageData(PackageState.Present, localRootstate);
        var package = new Package(relatedPackage.Key, packageData);
        packageList.Add(package);
      }
      return packageList;
    }

    #endregion public Methods
  }
}
