/*
 * Holds a package's install state and its feature states. The detection constructor merges a
 * product code's local and absent feature lists into one dictionary keyed by feature name.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Dormerio.Models
{
  public class PackageData
  {
    public PackageData()
    {
      this.PackageState = PackageState.Unknown;
      this.FeatureStates = new Dictionary<string, FeatureState>();
    }

    public PackageData(
      PackageState packageState,
      LocalMachine.FeaturesOfProductCode featuresOfProductCode)
    {
      this.PackageState = packageState;
      // Sized to hold both lists; a feature named in both lists makes Add throw ArgumentException.
      this.FeatureStates = new Dictionary<string, FeatureState>(featuresOfProductCode.LocalFeatures.Count + featuresOfProductCode.AbsentFeatures.Count);
      foreach (string localFeature in featuresOfProductCode.LocalFeatures)
        this.FeatureStates.Add(localFeature, FeatureState.Local);
      foreach (string absentFeature in featuresOfProductCode.AbsentFeatures)
        this.FeatureStates.Add(absentFeature, FeatureState.Absent);
    }

    public PackageState PackageState { get; set; }

    /// <summary>
    /// Only this class and derived classes can replace the dictionary, as Package does when it
    /// shares another instance's.
    /// </summary>
    public Dictionary<string, FeatureState> FeatureStates { get; protected set; }
  }
}
