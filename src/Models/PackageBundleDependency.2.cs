namespace Dormerio.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Media;
    using Dormerio;
    using Dormerio.Contracts;
    using Dormerio.Enums;
    using Dormerio.Helper;
    using Dormerio.Helper.PrettyException;
    using Dormerio.Properties;
    using Dormerio.Service;
    using Dormerio.ViewModels;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Microsoft.Win32;

    /// <summary>
    /// Provides the list of all necassary dependencies of an Setup scenario.
    /// </summary>
    public class PackageBundleDependency
    {
        /// <summary>
        /// Maps the packageId to the necessary entries in <see cref="bundleInfos"/>.
        /// </summary>
        private readonly Dictionary<string, HashSet<PackageBundleDependencyBundleInfo>> bundlesByPackageId;

        /// <summary>
        /// Maps the packageId to the displayName (in Parameter packageDisplay of <see cref="ReadDependency(string, string, PackageState)"/>.
        /// </summary>
        private readonly Dictionary<string, string> commentsByPackageId;

        /// <summary>
        /// Maps the packageId to the <see cref="PackageState"/> of the Add/Remove Object.
        /// </summary>
        private readonly Dictionary<string, List<PackageState>> packageStateByPackageId;

        /// <summary>
        /// Contains additional information for each bundleId (see also <see cref="PackageBundleDependencyBundleInfo"/>.
        /// </summary>
        private readonly Dictionary<string, PackageBundleDependencyBundleInfo> bundleInfos;

        /// <summary>
        /// Caches PartofProductInstallation to speed up access to Registry and MSI.
        /// </summary>
        private readonly Dictionary<string, LocalMachine.PartofProductInstallation> productInstallationByPackageId;

        /// <summary>
        /// HKLM\SOFTWARE\Classes\Installer\Dependencies.
        /// </summary>
        private RegistryKey depsKey;

        /// <summary>
        /// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall.
        /// </summary>
        private RegistryKey arpKey;

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageBundleDependency"/> class.
        /// </summary>
        public PackageBundleDependency()
        {
            this.bundlesByPackageId = new Dictionary<string, HashSet<PackageBundleDependencyBundleInfo>>();
            this.bundleInfos = new Dictionary<string, PackageBundleDependencyBundleInfo>();
            this.commentsByPackageId = new Dictionary<string, string>();
            this.packageStateByPackageId = new Dictionary<string, List<PackageState>>();
            this.productInstallationByPackageId = new Dictionary<string, LocalMachine.PartofProductInstallation>();
            // Opened in the default registry view of this process; if the key is missing, depsKey
            // stays null and ReadDependency only logs at debug level and reports nothing.
            this.depsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Dependencies");
            // Uninstall entries are read from the 32-bit view, which matches the WOW6432Node path
            // that GetBundleUninstall writes into its reg delete command.
            RegistryKey hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            this.arpKey = hklm32.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        }

        /// <summary>
        /// Gets or sets the bundleId of this setup.
        /// </summary>
        public string Bundle { get; set; }

        /// <summary>
        /// Stores the Dependency data on the current Bootstrapper.
        /// Module Bootstrapper managed depencies for the engine module.
        /// </summary>
        /// <returns>An PackageBundleDependency instance.</returns>
        public static PackageBundleDependency Bootstrapper()
        {
            // The bundle's own provider key is the registry name under which packages list this
            // bundle as a dependent.
            string providerKey = ServiceProvider.EngineModel.Engine.StringVariables["WixBundleProviderKey"];

            PackageBundleDependency depData = new PackageBundleDependency
            {
                Bundle = DetectionModel.GetBundleId(),
            };
            // Marked Present with the display text "Installer", so the report shows which entry
            // belongs to the running bootstrapper.
            depData.ReadDependency(providerKey, "Installer", PackageState.Present);
            // Reading ends here; after this call every later ReadDependency finds depsKey null and
            // returns false.
            depData.CloseReadBundleByPackageId();
            return depData;
        }

        /// <summary>
        /// Provides a package bundle dependency with the necessary data to check for
        /// existing packages.
        /// </summary>
        /// <param name="detectState">The DetectionState of this detectModel.</param>
        /// <param name="detectModel">Contains all information required to detect
        /// a Setup and to target actions on its components.
        /// </param>
        /// <param name="independentOnly">Flag to dedicate a bundle object for either independent packages or own packages.</param>
        /// <returns>An PackageBundleDependency instance.</returns>
        public static PackageBundleDependency Build(DetectionState detectState, DetectionModel detectModel, bool independentOnly)
        {
            PackageBundleDependency depData = new PackageBundleDependency();
            LocalMachine localMachine = ServiceProvider.LocalMachine;
            // The prefix decides which packages count as this product's own. A package is read
            // only when its prefix match equals independentOnly, so a true argument selects only
            // packages that start with "NFP." and a false argument selects only the others.
            string[] ownPackagePrefix = { "NFP." };

            switch (detectState)
            {
                case DetectionState.Newer:
                    {
                        // custom code, to collect results
                        string productCode = detectModel.BundleFromUpdate.ProductCode;
                        // For a newer detected bundle, its product code takes the place of this
                        // setup's bundle id, so CheckPackage compares dependents against that
                        // bundle.
                        depData.Bundle = productCode;

                        // RelatedPackages
                        {
                            var relatedPackages = detectModel.RelatedPackages;
                            foreach (string package in relatedPackages.Keys)
                            {
                                if (ownPackagePrefix.Any(filterItem => package.StartsWith(filterItem)) == independentOnly)
                                {
                                    // observe DetectRelatedBundle
                                    string displayName = detectModel.GetDisplayNameOfPackageId(relatedPackages[package].Name);

                                    // RelatedBundle.Detect
                                    depData.ReadDependency(relatedPackages[package].ProductCode, displayName);
                                }
                            }
                        }

                        // DetectPackageComplete
                        {
                            var packages = detectModel.DataRef.Present;
                            foreach (Package package in packages)
                            {
                                if (ownPackagePrefix.Any(filterItem => package.Name.StartsWith(filterItem)) == independentOnly)
                                {
                                    // observe CreatePackageData

                                    // package.ProductCode, package.IsPresent
                                    if ((productCode = detectModel.GetProductCodeOfPackageId(package.Name)) != null)
                                    {
                                        string displayName = detectModel.GetDisplayNameOfPackageId(package.Name);

                                        // observe DetectPackage -> Detect(...)
                                        depData.ReadDependency(productCode, displayName, package.PackageState);
                                    }
                                }
                            }
                        }

                        depData.CloseReadBundleByPackageId();
                        break;
                    }

                case DetectionState.Absent:
                case DetectionState.Present:
                    {
                        depData.Bundle = DetectionModel.GetBundleId();

                        // DetectPackageComplete
                        {
                            foreach (string package in detectModel.Data.Keys)
                            {
                                if (ownPackagePrefix.Any(filterItem => package.StartsWith(filterItem)) == independentOnly)
                                {
                                    // observe CreatePackageData

                                    // package.ProductCode, package.IsPresent
                                    string productCode;
                                    if ((productCode = detectModel.GetProductCodeOfPackageId(package)) != null)
                                    {
                                        string displayName = detectModel.GetDisplayNameOfPackageId(package);

                                        PackageState state = detectModel.Data[package].PackageState;

                                        // observe DetectPackage -> Detect(...)
                                        depData.ReadDependency(productCode, displayName, state);
                                        // Installation details are measured only for present
                                        // packages, so GetUninstall emits msiexec lines only for
                                        // them. Add throws if two package ids resolve to the same
                                        // product code.
                                        if (state == PackageState.Present)
                                        {
                                            depData.productInstallationByPackageId.Add(productCode, localMachine.MeasureProductInstallation(productCode, package, LocalMachine.DataAccessPreference.PreferCache));
                                        }
                                    }
                                }
                            }
                        }

                        depData.CloseReadBundleByPackageId();
                        break;
                    }
            }

            return depData;
        }

        /// <summary>
        /// Shows the Warning about left over references.
        /// </summary>
        /// <param name="dialogService">Contains a service provider to view a MessageBox, delegated by RootViewModel.</param>
        /// <param name="engineModel">Engine model provides the string collection with the file name.</param>
        public static void ShowWarning(IDialogService dialogService, EngineModel engineModel)
        {
            // With no dialog service nothing is shown and the log path is never read.
            if (dialogService != null)
            {
                // This is the fallback text shown when the engine variable is unavailable; it is
                // inserted into the message in place of a path.
                string logFile = "the setup.log";
                if (engineModel != null)
                {
                    string varQuery = "WixBundleLog";
                    try
                    {
                        logFile = engineModel.Engine.StringVariables[varQuery];
                    }
                    catch (Exception e)
                    {
                        e.Data.Add("varQuery", varQuery);
                        ILoggingService lg = ServiceProvider.ILoggingService;
                        _ = lg.Log(LogLevel.Standard, "Query string " + e.ToPrettyString(ExceptionOrder.Ascending), "#L#");
                    }
                }

                MessageBoxResult result = dialogService.ShowMessageBox(
                    string.Format(
                        Resources.Warning_Inconsistent,
                        logFile),
                    Resources.Window_Caption,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shows the Warning about left over references.
        /// </summary>
        /// <param name="engineModel">Engine model provides the string collection with the file name.</param>
        public static void ShowWarning2(EngineModel engineModel)
        {
            string logFile = "the setup.log";
            if (engineModel != null)
            {
                string varQuery = "WixBundleLog";
                try
                {
                    logFile = engineModel.Engine.StringVariables[varQuery];
                }
                catch (Exception e)
                {
                    e.Data.Add("varQuery", varQuery);
                    ILoggingService lg = ServiceProvider.ILoggingService;
                    _ = lg.Log(LogLevel.Standard, "Query string " + e.ToPrettyString(ExceptionOrder.Ascending), "#L#");
                }
            }

            string productName = ServiceProvider.DormerioServices.Configuration.Name;
            string tempPath = Path.GetTempPath();
            string zipName = $"Remnant Report of {productName}_Installer.zip";
            string zipPath = Path.Combine(tempPath, zipName);
            // The helper picks a free file name, so a report from an earlier run in the temp
            // folder is not overwritten.
            string fileName = InstallationViewModel.NextAvailableFilename(zipPath);
            Dictionary<string, FileInfo> fileList = new Dictionary<string, FileInfo>
            {
                { "Report.txt", new FileInfo(logFile) },
            };
            bool done = Dormerio.Helper.ZipAndExplorer.ZipFile(fileName, fileList);
            if (done)
            {
                FlowDocument document = new FlowDocument();
                Paragraph paragraph = new Paragraph
                {
                    FontSize = 14,
                    FontFamily = new FontFamily("Arial"),
                };
                Run text1 = new Run(Resources.Txt_PleaseNote)
                {
                    FontWeight = FontWeights.Bold,
                };
                Run text2 = new Run(string.Format(Resources.Warning_Inconsistent2));
                FileInfo file = new FileInfo(fileName);
                Hyperlink reporthyperlink = new Hyperlink(new Run(file.Name))
                {
                    ToolTip = fileName,
                };
                // The handler first tries to select the zip in Explorer and falls back to opening
                // it directly if that fails.
                reporthyperlink.Click += (p1, p2) =>
                {
                    if (!Dormerio.Helper.ZipAndExplorer.ShowFileInExplorer(new FileInfo(fileName)))
                    {
                        Dormerio.Helper.ZipAndExplorer.ExplorerFile(fileName);
                    }
                };
                paragraph.Inlines.Add(text1);
                paragraph.Inlines.Add(text2);
                paragraph.Inlines.Add(new LineBreak());
                paragraph.Inlines.Add(new LineBreak());
                paragraph.Inlines.Add(reporthyperlink);
                document.Blocks.Add(paragraph);
                // The document is shown only when zipping succeeded; otherwise the user gets no
                // link.
                ServiceProvider.RootViewModel.LogFileDocument = document;
            }
        }

        /// <summary>
        /// Evaluates the dependency list and returns a boolean result.
        /// </summary>
        /// <returns>True, if a package has obsolete dependency elements in the Registry.</returns>
        public bool Analyse()
        {
            PackageBundleDependencyContentSummary stage = this.Content();
            bool result = stage.CheckWarning();

            // The report is built even when there are no findings, but it is logged only when the
            // result is true.
            string report = stage.GetReport(string.Empty);
            if (result)
            {
                ILoggingService iLoggingService = ServiceProvider.ILoggingService;
                _ = iLoggingService.Log(LogLevel.Standard, $"Remnants of previous versions or other installations were detected.", "#L#");
                _ = iLoggingService.Log(LogLevel.Standard, $"{report}", "#L#");
            }

            return result;
        }

        /// <summary>
        /// Fills the dependency table with the current information for a bundleId.
        /// </summary>
        /// <param name="bundleId">Id of a Bundle.</param>
        /// <returns>When exists true.</returns>
        public PackageBundleDependencyBundleInfo GetBundleInfoFromBundleId(string bundleId)
        {
            // Each bundle id is looked up in the registry once and then shared, so all packages
            // that reference it hold the same info object.
            if (this.bundleInfos.ContainsKey(bundleId))
            {
                return this.bundleInfos[bundleId];
            }
            else
            {
                // arpKey may already be null after CloseReadBundleByPackageId; the info
                // constructor then opens the Uninstall key itself.
                PackageBundleDependencyBundleInfo info = new PackageBundleDependencyBundleInfo(bundleId, this.arpKey);
                this.bundleInfos.Add(bundleId, info);
                return info;
            }
        }

        /// <summary>
        ///  Sets a variable to events string.
        /// </summary>
        /// <param name="packageId">Id of a Package.</param>
        /// <param name="packageDisplay">name of the action for that spot.</param>
        /// <param name="packageState">the state of the spot as well.</param>
        /// <returns>True, if the given packageId is present in the registry..</returns>
        public bool ReadDependency(string packageId, string packageDisplay = "", PackageState packageState = PackageState.Unknown)
        {
            bool isExistent;
            // When one package id is read more than once with different names, the names are
            // joined, e.g. "A" then "B" gives "A; B". Repeating the same name back-to-back adds
            // nothing.
            if (!string.IsNullOrEmpty(packageDisplay))
            {
                if (this.commentsByPackageId.ContainsKey(packageId))
                {
                    if (this.commentsByPackageId[packageId] != packageDisplay)
                    {
                        this.commentsByPackageId[packageId] += "; " + packageDisplay;
                    }
                }
                else
                {
                    this.commentsByPackageId.Add(packageId, packageDisplay);
                }
            }

            if (!this.packageStateByPackageId.ContainsKey(packageId))
            {
                this.packageStateByPackageId.Add(packageId, new List<PackageState>());
            }

            // A state is recorded on every call, including duplicates, so the report can show
            // lists such as "(Present,Absent)".
            this.packageStateByPackageId[packageId].Add(packageState);

            isExistent = false;
            if (this.depsKey != null)
            {
                try
                {
                    using RegistryKey key = this.depsKey.OpenSubKey(packageId);
                    if (key != null)
                    {
                        using RegistryKey dependents = key.OpenSubKey("Dependents");
                        if (dependents != null)
                        {
                            string[] bundleKeys = dependents.GetSubKeyNames();
                            // An entry is created once Dependents exists, even with no subkeys. An
                            // empty set causes no warning in CheckPackage.
                            if (!this.bundlesByPackageId.ContainsKey(packageId))
                            {
                                this.bundlesByPackageId.Add(packageId, new HashSet<PackageBundleDependencyBundleInfo>());
                            }

                            foreach (string bundleId in bundleKeys)
                            {
                                PackageBundleDependencyBundleInfo bundleInfo = this.GetBundleInfoFromBundleId(bundleId);
                                this.bundlesByPackageId[packageId].Add(bundleInfo);
                                isExistent = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    e.Data.Add("packageId", packageId);
                    ILoggingService iLoggingService = ServiceProvider.ILoggingService;
                    _ = iLoggingService.Log(LogLevel.Verbose, $"reading of registry failed: {e.ToPrettyString()}", "#L#");
                }
            }
            else
            {
                ILoggingService iLoggingService = ServiceProvider.ILoggingService;
                _ = iLoggingService.Log(LogLevel.Debug, $"No SOFTWARE\\Classes\\Installer\\Dependencies found.", "#L#");
            }

            return isExistent;
        }

        /// <summary>
        /// Closes all open key handles.
        /// ReadDependency's no longer allowed.
        /// </summary>
        public void CloseReadBundleByPackageId()
        {
            this.depsKey?.Dispose();
            this.arpKey?.Dispose();
            this.depsKey = null;
            this.arpKey = null;
        }

        /// <summary>
        /// Commands to fine cut the number of dependency elements.
        /// </summary>
        /// <returns>The command that should be reside in an uninstall.cmd to uninstall this bundle properly.</returns>
        public string GetBundleUninstall()
        {
            string bundleShortId = DetectionModel.GetBundleId();
            PackageBundleDependencyBundleInfo bundleInfo = this.GetBundleInfoFromBundleId(bundleShortId);

            string providerKey = ServiceProvider.EngineModel.Engine.StringVariables["WixBundleProviderKey"];
            List<string> removeThisRegistryKeys = new List<string>(4);

            string depKey = providerKey + @"\Dependents\" + bundleShortId;
            // Uses the null-conditional operator, so after the handles are closed this check adds
            // no delete command.
            using (RegistryKey key = this.depsKey?.OpenSubKey(depKey))
            {
                if (key != null)
                {
                    removeThisRegistryKeys.Add($@"reg delete HKEY_LOCAL_MACHINE\SOFTWARE\Classes\Installer\Dependencies\{depKey} /f");
                    key.Close();
                }
            }

            using (RegistryKey key = this.arpKey?.OpenSubKey(bundleShortId))
            {
                if (key != null)
                {
                    removeThisRegistryKeys.Add($@"reg delete HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{bundleShortId} /f");
                    key.Close();
                }
            }

            // The delete is active only when the file exists and its path contains "Package Cache"
            // after the first character; otherwise it is written as a rem line. A missing file or
            // an empty path adds nothing.
            string cacheCommand = (bundleInfo.BundleCachePath.Length > 0) ? (File.Exists(bundleInfo.BundleCachePath) ? (bundleInfo.BundleCachePath.IndexOf("Package Cache", StringComparison.OrdinalIgnoreCase) > 0) ? $"del \"{bundleInfo.BundleCachePath}\"" : $"rem del \"{bundleInfo.BundleCachePath}\"" : string.Empty) : string.Empty;
            if (cacheCommand != string.Empty)
            {
                removeThisRegistryKeys.Add(cacheCommand);
            }

            StringBuilder sb = new StringBuilder();
            if (removeThisRegistryKeys.Count > 0)
            {
                // The heading is prepended only when there are commands, so with no commands the
                // result is an empty string.
                removeThisRegistryKeys.Insert(0, $"Installer element of this log file.");
                removeThisRegistryKeys.ForEach(i => sb.AppendLine(i));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Evaluates the dependency list and returns a report.
        /// </summary>
        /// <returns>The object that contains the report of this remnants.</returns>
        public PackageBundleDependencyContentSummary Content()
        {
            // The summary receives the live dictionaries rather than copies, so later
            // ReadDependency calls change what it reports.
            return new PackageBundleDependencyContentSummary(this.Bundle, this.bundlesByPackageId, this.commentsByPackageId, this.packageStateByPackageId, this.productInstallationByPackageId);
        }
    }
}
