using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Dormerio.Enums;
using Dormerio.Helper;
using Dormerio.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using System.Xml.Linq;
using System.Linq;
using System;

namespace Dormerio.Contracts
{
  /// <summary>
  /// An action to take when a service cannot be given from Service Provider.
  /// </summary>
  public enum ErrorAction
  {
    /// <summary>
    /// Throws an exception.
    /// </summary>
    Exception,

    /// <summary>
    /// Returns null.
    /// </summary>
    Null,
  }

  public interface IRegAndVersion
  {
    string Reg { get; }

    string Version { get; }
  }

  /// <summary>
  /// Gives information about packages and features
  /// </summary>
  public interface IPlanPackageAndFeatures
  {
    bool UnusedPackageToCache { get; }

    bool UnusedFeatureToAbsent { get; }

    LaunchAction Launch { get; }

    Dictionary<string, string> Properties { get; }

    bool CalcIsUninstallAll { get; }

    string VitalCtr { get; }

    Dictionary<string, OverwriteMode> CalculateOverwrite();

    /// <summary>
    /// opt is a single character that selects which packages are collected.
    /// </summary>
    List<string> CollectPackages(char opt);

    Dictionary<string, string> CalculateInstallFolder();

    HashSet<string> CalculatePackageidAtAbsentDoPresent();

    HashSet<string> CalculatePackageidAtAbsentDoAbsent();

    Dictionary<string, RequestState> CalculatePackageidAtPresent();

    Dictionary<string, HashSet<string>> CalculateFeatures();

    bool AddCountryInRegion(string packageId);

    bool IsApplyFeature(ApplyType test, string packageId);

    List<string> RequestAbsenceForBundle();
  }
}
