/*
 * Collects, for the MSI packages of a setup bundle, which other bundles are registered as
 * dependents under the machine's installer dependency registry key, and turns the result into
 * batch script text and a user warning. PackageBundleDependency gathers data through
 * ReadDependency while its registry keys are open. CloseReadBundleByPackageId then drops the keys,
 * and GetDetailedInformationAboutDependents hands the per-provider-key dictionaries to a
 * PackageBundleDependencyContentSummary. The summary merges them into one ProviderKey record per
 * key and emits reg delete and msiexec lines for foreign claims and installed packages. Two static
 * buffers collect script text for the whole session; the Write methods save them next to the log,
 * and ShowWarning2 zips them with the log and shows a link to run the foreign script.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Dormerio.Enums;
using System.IO;
using Dormerio.Helper;
using System.Windows.Documents;
using static Dormerio.Helper.Files;
using System.Windows;
using System.IO.Compression;
using System.Collections;
using Dormerio.Helper.PrettyException;
using Dormerio.Contracts;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Net.Mail;

namespace Dormerio.Models
{
    /// <summary>
    /// Per-run collector; every dictionary below is keyed by the provider key passed to
    /// ReadDependency, which for the MSI packages is their product code.
    /// </summary>
    public class PackageBundleDependency
    {
        /// <summary>
        /// Provider key to the bundles found under its Dependents subkey; the sets hold the cached
        /// objects from GetArpContentFromBundleId, so a bundle appears once per key.
        /// </summary>
        private readonly Dictionary<string, HashSet<PackageBundleDependencyBundleInfo>> bundlesByPackageId;
        /// <summary>
        /// Provider key to the display name or names reported for it, joined with "; ".
        /// </summary>
        private readonly Dictionary<string, string> commentsByPackageId;
        /// <summary>
        /// Provider key to one state per ReadDependency call, so a key read twice holds two
        /// entries.
        /// </summary>
        private readonly Dictionary<string, List<PackageState>> packageStateByPackageId;

        /// <summary>
        /// Cache of bundle info per bundle id, shared by every key that names the same bundle.
        /// </summary>
        private readonly Dictionary<string, PackageBundleDependencyBundleInfo> bundleInfos;
        /// <summary>
        /// Filled only for Present packages in CollectDependents; the summary turns these entries
        /// into uninstall lines.
        /// </summary>
        private readonly Dictionary<string, LocalMachine.PartofProductInstallation> productInstallationByPackageId;
        /// <summary>
        /// First package id seen for each provider key; later ids for the same key are only logged.
        /// </summary>
        private readonly Dictionary<string, string> packageIdByProviderKey;

        /// <summary>
        /// Null when the dependency key is missing or after CloseReadBundleByPackageId;
        /// ReadDependency and GetBatchForRemovalOfPkdArpBpcIfExists both check for null.
        /// </summary>
        private RegistryKey depsKey;
        /// <summary>
        /// Uninstall key, passed to each new bundle info and set to null by
        /// CloseReadBundleByPackageId.
        /// </summary>
        private RegistryKey arpKey;

        public string Bundle { get; set; }

        /// <summary>
        /// The session buffers are created once per process and shared by all instances.
        /// </summary>
        static PackageBundleDependency()
        {
            batchForeign = new StringBuilder();
            batchOwn = new StringBuilder();
        }

        /// <summary>
        /// Opens the dependency key in the process's default registry view; a missing key leaves
        /// the field null.
        /// </summary>
        public PackageBundleDependency()
        {
            this.bundlesByPackageId = new Dictionary<string, HashSet<PackageBundleDependencyBundleInfo>>();
            this.bundleInfos = new Dictionary<string, PackageBundleDependencyBundleInfo>();
            this.commentsByPackageId = new Dictionary<string, string>();
            this.packageStateByPackageId = new Dictionary<string, List<PackageState>>();
            this.productInstallationByPackageId = new Dictionary<string, LocalMachine.PartofProductInstallation>();
            this.packageIdByProviderKey = new Dictionary<string, string>();
            this.depsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Dependencies");
            // The Uninstall key is read from the 32-bit view, which on 64-bit Windows maps to
            // WOW6432Node, the path the uninstall reg delete line below targets.
            var hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            this.arpKey = hklm64.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        }

        /// <summary>
        /// Reads the dependents of the running bundle's own provider key, taken from the
        /// WixBundleProviderKey engine variable, with state Present and an empty package id, then
        /// drops the registry keys so only the gathered data remains.
        /// </summary>
        public static PackageBundleDependency ProviderKeyOfBundle()
        {
            string bundleProviderKey = ServiceProvider.EngineModel.Engine.StringVariables["WixBundleProviderKey"];

            var dd = new PackageBundleDependency();
            dd.Bundle = DetectionModel.GetBundleId();
            dd.ReadDependency(bundleProviderKey, "ProviderKey", PackageState.Present, String.Empty);
            dd.CloseReadBundleByPackageId();
            return dd;
        }

        /// <summary>
        /// Builds a collector for the packages selected by detectState; a package is kept when
        /// whether its id starts with "NFP." equals independentOnly, so with true only "NFP."
        /// packages are read and with false only the rest, e.g. "NFP.Core" is kept for true and
        /// skipped for false.
        /// </summary>
        public static PackageBundleDependency CollectDependents(DetectionState detectState, DetectionModel detectModel, bool independentOnly)
        {
            var pbd = new PackageBundleDependency();
            var localMachine = ServiceProvider.LocalMachine;

            string[] filterOut = new[] { "NFP." };

            string productCode;
            // States other than Newer, Absent and Present return an empty collector whose Bundle
            // is null and whose registry keys stay open.
            switch (detectState)
            {
                // A newer bundle is installed: first read the related packages by their own
                // product codes with state Unknown, then the present packages by the product code
                // this bundle knows for them.
                case DetectionState.Newer:
                    productCode = detectModel.BundlePlaceholder.ProductCode;
                    pbd.Bundle = productCode;
                    var packages = detectModel.RelatedPackages;
                    foreach (string package in packages.Keys)
                    {
                        if (filterOut.Any(filterItem => package.StartsWith(filterItem)) == independentOnly)
                        {
                            var packageDisplay = detectModel.GetDisplayNameOfPackageId(packages[package].Name);
                            pbd.ReadDependency(packages[package].ProductCode, packageDisplay, PackageState.Unknown, package);
                        }
                    }
                    // A key read in both loops gets two states, e.g. Unknown then Present.
                    var present = detectModel.DataRef.Present;
                    foreach (var varPress in present)
                    {
                        if (filterOut.Any(filterItem => varPress.Name.StartsWith(filterItem)) == independentOnly)
                        {
                            productCode = detectModel.GetProductCodeOfPackageId(varPress.Name);
                            if (productCode != null)  // Is the package a .msi?
                            {
                                var packageName = detectModel.GetDisplayNameOfPackageId(varPress.Name);
                                pbd.ReadDependency(productCode, packageName, varPress.PackageState, varPress.Name);
                            }
                        }
                    }
                    pbd.CloseReadBundleByPackageId();
                    break;
                case DetectionState.Absent:
                case DetectionState.Present:
                    // Absent and Present read every package of this bundle's data, keyed by its
                    // product code.
                    pbd.Bundle = DetectionModel.GetBundleId();
                    foreach (string package in detectModel.Data.Keys)
                    {
                        if (filterOut.Any(filterItem => package.StartsWith(filterItem)) == independentOnly)
                        {
                            productCode = detectModel.GetProductCodeOfPackageId(package);
                            if (productCode != null)  // Is the package a .msi?
                            {
                                string packageName = detectModel.GetDisplayNameOfPackageId(package);
                                var packageState = detectModel.Data[package].PackageState;
                                pbd.ReadDependency(productCode, packageName, packageState, package);
                                // Only present packages are measured, and these measurements are
                                // what GetBatchForRemovalOfInstalledMsi later turns into msiexec
                                // lines; Dictionary.Add throws if the same product code is
                                // measured twice in one run.
                                if (packageState == PackageState.Present)
                                {
                                    pbd.productInstallationByPackageId.Add(productCode, localMachine.MeasureProductInstallation(productCode, package, LocalMachine.DataAccessPreference.PreferCache));
                                }
                            }
                        }
                    }
                    pbd.CloseReadBundleByPackageId();
                    break;
                default:
                    break;
            }

            return pbd;
        }

        /// <summary>
        /// Shows a modal warning naming the setup log; the path comes from the WixBundleLog engine
        /// variable, and if the engine model is null or the lookup throws, the fixed text "the
        /// setup.log" is used. Nothing happens without a dialog service.
        /// </summary>
        public static void ShowWarning(IDialogService dialogService, EngineModel engineModel)
        {
            if (dialogService != null)
            {
                var logName = "the setup.log";
                if (engineModel != null)
                {
                    string query = "WixBundleLog";
                    try
                    {
                        logName = engineModel.Engine.StringVariables[query];
                    }
                    catch (Exception e)
                    {
                        // The failing variable name travels in the exception data so the
                        // pretty-printed log entry shows which lookup failed.
                        e.Data.Add("varQuery", query);
                        ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Query string " + e.ToPrettyString(ExceptionOrder.Ascending, 4), "#L#");
                    }
                }

                var result = dialogService.ShowMessageBox(string.Format(Properties.Resources.Warning_Inconsistent, logName), Properties.Resources.Window_Caption,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }



        /// <summary>
        /// Packs the log and any existing batch files into a zip in the temp folder and shows a
        /// notice in the root view's log document with a link to the zip and a control to run the
        /// foreign batch elevated. Null paths, as returned by the Write methods when a buffer is
        /// empty, simply fail File.Exists.
        /// </summary>
        public static void ShowWarning2(string foreignFile, string ownFile)
        {
            EngineModel em = ServiceProvider.EngineModel;
            string logFilename = em.GetLogPath(string.Empty);
            string name = ServiceProvider.DormerioServices.Configuration.Name;
            string tempPath = Path.GetTempPath();
            string zipFilename = string.Format("Remnant Report of {0}_Installer.zip", name);
            string zipPath = Path.Combine(tempPath, zipFilename);
            // The zip name contains the configured product name; NextAvailableFilename gives the
            // path that is actually written.
            string nextFreeFile = zipPath.NextAvailableFilename();

            // Keys are the entry names inside the zip; the batch files get a .txt suffix.
            var kvpsFiles = new Dictionary<string, FileInfo>()
            {
                { "Report.txt", new FileInfo(logFilename) }
            };
            if (File.Exists(foreignFile))
            {
                kvpsFiles.Add("Foreign.bat.txt", new FileInfo(foreignFile));
            }
            if (File.Exists(ownFile))
            {
                kvpsFiles.Add("Own.bat.txt", new FileInfo(ownFile));
            }

            // Because of the &&, the zip is created only when the foreign batch exists; without it
            // nothing is zipped or shown, even if the own batch exists.
            if (File.Exists(foreignFile) && ZipAndExplorer.ZipFile(nextFreeFile, kvpsFiles))
            {
                var flowDocument = new FlowDocument();
                Paragraph paragraph = UiKit.NewParagraph();
                paragraph.Inlines.Add(new Run(Properties.Resources.Txt_PleaseNote) { FontWeight = FontWeights.Bold });
                paragraph.Inlines.Add(new Run(string.Format(Properties.Resources.Warning_Inconsistent2)));
                paragraph.Inlines.Add(new LineBreak());
                paragraph.Inlines.Add(new LineBreak());
                paragraph.Inlines.Add(nextFreeFile.NewCallToExplorerForFilename(false));
                // The callback clears the log document, removing this notice again.
                paragraph.Inlines.AddRange(foreignFile.NewAdminRunOfFilename((_, _) => { ServiceProvider.RootViewModel.LogFileDocument = null; } ));
                flowDocument.Blocks.Add(paragraph);
                ServiceProvider.RootViewModel.LogFileDocument = flowDocument;
            }
        }

        /// <summary>
        /// Session-wide text of the own cleanup script; filled by AppendToOwnBatch and emptied by
        /// WriteOwnBatch.
        /// </summary>
        private static StringBuilder batchOwn;   // For session
        /// <summary>
        /// Trims the text and adds it as its own line; blank or whitespace-only text is ignored,
        /// and a null text throws at Trim.
        /// </summary>
        public static void AppendToOwnBatch(string text)
        {
            string content = text.Trim();
            if (!string.IsNullOrWhiteSpace(content))
            {
                if (content.EndsWith(Environment.NewLine)) {
                    batchOwn.Append(content);
                }
                else
                {
                    batchOwn.AppendLine(content);
                }
            }
        }

        /// <summary>
        /// Writes the collected own script to the log path for "Own.Bat", overwriting any earlier
        /// file, and clears the buffer so a later write holds only newer lines; returns null when
        /// nothing was collected.
        /// </summary>
        public static string WriteOwnBatch()
        {
            if (batchOwn.Length > 0)
            {
                string bat = ServiceProvider.EngineModel.GetLogPath("Own.Bat");
                File.WriteAllText(bat, batchOwn.ToString());
                batchOwn.Clear();
                return bat;
            }
            return null;
        }

        /// <summary>
        /// Session-wide text of the script that removes other bundles' claims; same rules as
        /// batchOwn.
        /// </summary>
        private static StringBuilder batchForeign;  // For session
        /// <summary>
        /// Same trimming and blank skipping as AppendToOwnBatch, for the foreign buffer.
        /// </summary>
        public static void AppendToForeignBatch(string text)
        {
            string content = text.Trim();
            if (!string.IsNullOrWhiteSpace(content))
            {
                if (content.EndsWith(Environment.NewLine)) {
                    batchForeign.Append(content);
                }
                else
                {
                    batchForeign.AppendLine(content);
                }
            }
        }

        /// <summary>
        /// Same as WriteOwnBatch for the "Foreign.Bat" log path; the returned path or null feeds
        /// ShowWarning2.
        /// </summary>
        public static string WriteForeignBatch()
        {
            if (batchForeign.Length > 0)
            {
                string filename = ServiceProvider.EngineModel.GetLogPath("Foreign.Bat");
                File.WriteAllText(filename, batchForeign.ToString());
                batchForeign.Clear();
                return filename;
            }
            return null;
        }

        /// <summary>
        /// Returns the cached info for a bundle id, creating it from the current Uninstall key on
        /// first request; once created, an entry is reused even after the keys are dropped.
        /// </summary>
        public PackageBundleDependencyBundleInfo GetArpContentFromBundleId(string bundleId)
        {
            if (bundleInfos.TryGetValue(bundleId, out PackageBundleDependencyBundleInfo bi)) { 
                return bi; 
            }
            var pbdbi = new PackageBundleDependencyBundleInfo(bundleId, arpKey);
            bundleInfos.Add(bundleId, pbdbi);
            return pbdbi;
        }

        /// <summary>
        /// Records one package under its provider key and reads which bundles are registered as its
        /// dependents; returns true when at least one Dependents subkey was found. Name and state
        /// bookkeeping runs before the registry read, so it is kept even when the dependency key is
        /// missing or the read fails.
        /// </summary>
        public bool ReadDependency(string providerKey, string packageDisplay, PackageState packageState, string packageId)
        {
            // The first package id for a provider key wins; a repeat is logged as a duplicate, a
            // different id as a clash.
            if (packageIdByProviderKey.TryGetValue(providerKey, out string pid))
            {
                Dormerio.Contracts.ILoggingService logger = ServiceProvider.ILoggingService;
                string sMessage = pid == packageId ?
                    "ProviderKey " + providerKey + " is multiple times with the same content (" + packageId + ")" :
                    "ProviderKey " + providerKey + " already exists: " + packageId + " vs " + pid; 
                logger.Log(LogLevel.Verbose, sMessage, "#L#");
            }
            else
            {
                packageIdByProviderKey.Add(providerKey, packageId);
            }

            // Empty names are skipped; a different name is appended, e.g. "Core" then "Core x64"
            // gives "Core; Core x64", while repeating the sole recorded name adds nothing.
            if (!string.IsNullOrEmpty(packageDisplay))
            {
                if (this.commentsByPackageId.ContainsKey(providerKey))
                {
                    if (this.commentsByPackageId[providerKey] != packageDisplay)
                    {
                        this.commentsByPackageId[providerKey] += "; " + packageDisplay;
                    }
                }
                else
                {
                    this.commentsByPackageId.Add(providerKey, packageDisplay);
                }
            }

            // States accumulate per call, so the list length equals the number of reads of this
            // key.
            if (!this.packageStateByPackageId.ContainsKey(providerKey))
            {
                this.packageStateByPackageId.Add(providerKey, new List<PackageState>());
            }
            this.packageStateByPackageId[providerKey].Add(packageState);

            bool isDependent = false;
            if (this.depsKey != null)
            {
                try
                {
                    using var keyProvider = this.depsKey.OpenSubKey(providerKey);
                    if (keyProvider != null)
                    {
                        using var keyDependents = keyProvider.OpenSubKey("Dependents");
                        if (keyDependents != null)
                        {
                            // Each subkey name under Dependents is the id of a bundle that
                            // registered a claim on this package.
                            string[] bundles = keyDependents.GetSubKeyNames();
                            // The set is created once the Dependents key exists, even with no
                            // subkeys; then the key has an empty set and the call returns false.
                            if (!bundlesByPackageId.ContainsKey(providerKey))
                            {
                                bundlesByPackageId.Add(providerKey, new HashSet<PackageBundleDependencyBundleInfo>());
                            }
                            foreach (string bundle in bundles)
                            {
                                PackageBundleDependencyBundleInfo bi = GetArpContentFromBundleId(bundle);
                                this.bundlesByPackageId[providerKey].Add(bi);
                                isDependent = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged with the provider key attached, and the method returns
                    // what it found so far.
                    e.Data.Add("providerKey", providerKey);
                    Dormerio.Contracts.ILoggingService logger = ServiceProvider.ILoggingService;
                    logger.Log(LogLevel.Verbose, $"reading of registry failed: {e.ToPrettyString(ExceptionOrder.Ascending, 4)}", "#L#");
                }
            }
            else
            {
                Dormerio.Contracts.ILoggingService logger = ServiceProvider.ILoggingService;
                logger.Log(LogLevel.Debug, "No SOFTWARE\\Classes\\Installer\\Dependencies found.", "#L#");
            }

            return isDependent;
        }

        /// <summary>
        /// Closes the registry keys so no further registry data is read; the gathered
        /// dictionaries stay intact. After this, GetBatchForRemovalOfPkdArpBpcIfExists on the same
        /// instance finds no registry entries to delete.
        /// </summary>
        public void CloseReadBundleByPackageId()
        {
            this.depsKey?.Dispose();
            this.arpKey?.Dispose();
            this.depsKey = null;
            this.arpKey = null;
        }

        /// <summary>
        /// Builds the script lines that remove this bundle's own traces: its claim under the engine
        /// provider key, its Uninstall entry, its cached bundle file and the state.rsm next to it.
        /// Each line is added only if the item exists now; the result starts with "Rem
        /// &lt;additional&gt;." and is empty when nothing was found.
        /// </summary>
        public string GetBatchForRemovalOfPkdArpBpcIfExists(string additional)
        {
            var batchItems = new List<string>(4);
            string bundleId = DetectionModel.GetBundleId();
            string providerKey = ServiceProvider.EngineModel.ProviderKey;

            if (this.depsKey == null)
            {
                Dormerio.Contracts.ILoggingService logger = ServiceProvider.ILoggingService;
                logger.Log(LogLevel.Debug, "No SOFTWARE\\Classes\\Installer\\Dependencies found.", "#L#");
            }
            // E.g. provider key P and bundle id B give P\Dependents\B under the dependency key.
            string dependent = providerKey + "\\Dependents\\" + bundleId;
            RegistryKey dependency = this.depsKey?.OpenSubKey(dependent);
            // Opened keys are closed right after the check; only their existence matters.
            if (dependency != null)
            {
                batchItems.Add("reg delete HKEY_LOCAL_MACHINE\\" + @"SOFTWARE\Classes\Installer\Dependencies\" + dependent + " /f");
                dependency.Close();
            }

            if (this.arpKey == null)
            {
                Dormerio.Contracts.ILoggingService logger = ServiceProvider.ILoggingService;
                logger.Log(LogLevel.Debug, "No SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall found.", "#L#");
            }
            RegistryKey uninstall = this.arpKey?.OpenSubKey(bundleId);
            if (uninstall != null)
            {
                batchItems.Add("reg delete HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + bundleId + " /f");
                uninstall.Close();
            }

            PackageBundleDependencyBundleInfo bi = GetArpContentFromBundleId(bundleId);
            if (bi != null)
            {
                // An existing cached file gives an active del only when its path contains "Package
                // Cache" after the first character, e.g. C:\ProgramData\Package
                // Cache\{id}\setup.exe; any other existing path is written as a commented rem del,
                // and an empty or missing path adds nothing.
                string bpc = (bi.BundleCachePath.Length > 0) ? (File.Exists(bi.BundleCachePath) ? ((bi.BundleCachePath.IndexOf("Package Cache", StringComparison.OrdinalIgnoreCase) > 0) ? "del \"" + bi.BundleCachePath + "\"" : "rem del \"" + bi.BundleCachePath + "\"") : string.Empty) : string.Empty;
                if (bpc != string.Empty)
                {
                    batchItems.Add(bpc);
                }
                // state.rsm is looked for in the same folder as the cached bundle file, under the
                // same Package Cache rule.
                if (File.Exists(bi.BundleCachePath))
                {
                    var directoryName = Path.GetDirectoryName(bi.BundleCachePath);
                    string file = Path.Combine(directoryName, "state.rsm");
                    string bpc2 = (file.Length > 0) ? (File.Exists(file) ? ((file.IndexOf("Package Cache", StringComparison.OrdinalIgnoreCase) > 0) ? "del \"" + file + "\"" : "rem del \"" + file + "\"") : string.Empty) : string.Empty;
                    if (bpc2 != string.Empty)
                    {
                        batchItems.Add(bpc2);
                    }
                }
            }

            StringBuilder sb = new StringBuilder();
            if (batchItems.Count > 0)
            {
                // The header is inserted only when there is something to remove, so callers can
                // test the result for emptiness.
                batchItems.Insert(0, "Rem " + additional + ".");
                batchItems.ForEach((i) => sb.AppendLine(i));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Bundle becomes the id the summary treats as own when it tells own from foreign
        /// dependents.
        /// </summary>
        public PackageBundleDependencyContentSummary GetDetailedInformationAboutDependents()
        {
            return new PackageBundleDependencyContentSummary(Bundle, this.bundlesByPackageId, this.commentsByPackageId, this.packageStateByPackageId, this.productInstallationByPackageId, this.packageIdByProviderKey);
        }
    }



    /// <summary>
    /// Merges the per-key dictionaries into one ProviderKey record per provider key and turns them
    /// into batch script text.
    /// </summary>
    public class PackageBundleDependencyContentSummary
    {
        /// <summary>
        /// After construction Dependents and ProductStates are never null, while ProductName,
        /// ProductInstallations and PackageId stay null when no source dictionary had them.
        /// </summary>
        [DebuggerDisplay("{DebuggerDisplay,nq}")]
        public struct ProviderKey
        {
            public string Key;
            public HashSet<PackageBundleDependencyBundleInfo> Dependents;
            public string ProductName;
            public List<PackageState> ProductStates;
            public LocalMachine.PartofProductInstallation ProductInstallations;
            public string PackageId;

            /// <summary>
            /// Debugger summary: installation measured or not, dependent count, the single state or
            /// "Many", the name and the first four characters of the key.
            /// </summary>
            private string DebuggerDisplay =>
                string.Format("{0} <DepKeys:{1}> <States:{2}> {3} {4}...",
                    ProductInstallations is null ? "<Missing PI>" : "<PI Available>",
                    Dependents.Count,
                    ProductStates.Count == 0 ? "[0]" : ProductStates.Count == 1 ? ProductStates.Single().ToString() : "Many",
                    ProductName,
                    Key.Substring(0, 4));
        }

        public enum MsiUninstallOption
        {
            Included,
            Commented
        }

        /// <summary>
        /// Slots claimed in order from index 0 by GetProviderKey.
        /// </summary>
        private readonly ProviderKey[] keys;
        /// <summary>
        /// Bundle id treated as own; any other dependent bundle id counts as foreign.
        /// </summary>
        private readonly string ownBuildId;

        /// <summary>
        /// Native query used here only for the key's last write time.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int RegQueryInfoKey(
          nint hKey,
          StringBuilder lpClass,
          ref uint lpcClass,
          IntPtr lpReserved,
          out uint lpcSubKeys,
          out uint lpcMaxSubKeyLen,
          out uint lpcMaxClassLen,
          out uint lpcValues,
          out uint lpcMaxValueNameLen,
          out uint lpcMaxValueLen,
          out uint lpcbSecurityDescriptor,
          out long lpftLastWriteTime);

        /// <summary>
        /// Sizes the array by the largest of the first four dictionaries and lets GetProviderKey
        /// give each distinct key a slot. Fed by GetDetailedInformationAboutDependents, the state
        /// dictionary gets an entry on every ReadDependency call, as does the package id
        /// dictionary, so its count equals the number of distinct keys; if the inputs name more
        /// distinct keys than slots, GetProviderKey throws.
        /// </summary>
        public PackageBundleDependencyContentSummary(string ownBuildId, IDictionary<string, HashSet<PackageBundleDependencyBundleInfo>> dependentsByProvideKey, IDictionary<string, string> productNameByProviderKey, IDictionary<string, List<PackageState>> packageStateByProviderKey, 
                IDictionary<string, LocalMachine.PartofProductInstallation> productInstallations, IDictionary<string, string> packageIdByProviderKey)
        {
            this.ownBuildId = ownBuildId;
            int count = Math.Max(dependentsByProvideKey.Count, Math.Max(productNameByProviderKey.Count, Math.Max(packageStateByProviderKey.Count, productInstallations.Count)));
            this.keys = new ProviderKey[count];
            foreach (var kvp in dependentsByProvideKey)
            {
                this.keys[GetProviderKey(kvp.Key)].Dependents = kvp.Value;
            }
            foreach (var kvp in productNameByProviderKey)
            {
                this.keys[GetProviderKey(kvp.Key)].ProductName = kvp.Value;
            }
            foreach (var kvp in packageStateByProviderKey)
            {
                this.keys[GetProviderKey(kvp.Key)].ProductStates = kvp.Value;
            }
            foreach (var kvp in productInstallations)
            {
                this.keys[GetProviderKey(kvp.Key)].ProductInstallations = kvp.Value;
            }
            foreach (var kvp in packageIdByProviderKey)
            {
                this.keys[GetProviderKey(kvp.Key)].PackageId = kvp.Value;
            }
            // Missing collections become empty ones so the batch methods can call Count, Any and
            // Single without null checks.
            for (int i = 0; i < this.keys.Length; i++)
            {
                this.keys[i].Dependents ??= new HashSet<PackageBundleDependencyBundleInfo>();
                this.keys[i].ProductStates ??= new List<PackageState>();
            }
        }

        /// <summary>
        /// Returns the key's last write time via RegQueryInfoKey, or null when the call returns a
        /// nonzero error code; a null key throws at Handle.
        /// </summary>
        public static DateTime? GetRegistryKeyCreationTime(RegistryKey registryKey)
        {
            IntPtr handle = registryKey.Handle.DangerousGetHandle();
            uint sizeOut = 0;
            uint retSubKeys = 0;
            uint retSubKeyLen = 0;
            uint retValues = 0;
            uint retValueNameLen = 0;
            uint retValueLen = 0;
            uint retSecDescLen = 0;
            int result = RegQueryInfoKey(handle, null,
                ref sizeOut, IntPtr.Zero, out retSubKeys, out retSubKeyLen, out uint _,
                out retValues, out retValueNameLen, out retValueLen, out retSecDescLen, out long retLastModTime);
            if (result != 0)
                return null;
            
            // The native value is a FILETIME, so FromFileTime converts it and applies the local
            // time zone.
            DateTime lastModified = DateTime.FromFileTime(retLastModTime);
            return lastModified;
        }

        /// <summary>
        /// Opens the Dependents entry of one bundle under one provider key in HKLM; a missing key
        /// makes GetRegistryKeyCreationTime throw, which, like any other error, yields null.
        /// </summary>
        public static DateTime? GetDependentTime(string dependency, string dependent)
        {
            try
            {
                using var registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Dependencies\" + dependency + "\\Dependents\\" + dependent);
                return GetRegistryKeyCreationTime(registry);
            }
            catch { return null; }
        }

        /// <summary>
        /// True when any key is claimed by more than one bundle or by a single bundle other than
        /// ownBuildId, e.g. dependents {own} give false, while {other} or {own, other} give true.
        /// </summary>
        public bool IfAnyForeignDependents()
        {
            bool showWarning = false;
            foreach (ProviderKey key in this.keys)
            {
                if (key.Dependents.Count > 1 ||
                    (key.Dependents.Count == 1 && key.Dependents.FirstOrDefault()?.BundleId != this.ownBuildId))
                {
                    showWarning = true;
                }
            }
            return showWarning;
        }

        /// <summary>
        /// Writes, for each foreign claim, a rem line with the registration time, package name or
        /// key, its states and bundle info, followed by the reg delete of that Dependents entry;
        /// the own bundle's claim is never deleted here. Returns empty text when no key qualifies.
        /// </summary>
        public string GetBatchForDeletingOfForeignDependents(string additional)
        {
            var builder = new StringBuilder();
            bool writtenBatch = false;
            // E.g. additional "x64" gives "( x64 )"; null or empty gives nothing.
            string buildSpec = string.IsNullOrEmpty(additional) ? string.Empty : "( " + additional + " )";
            builder.AppendLine("REM Remnants of installers different from current " + buildSpec + ". ");
            foreach (ProviderKey pk in this.keys)
            {
                if (pk.Dependents.Count > 1 ||
                    (pk.Dependents.Count == 1 && pk.Dependents.Single().BundleId != this.ownBuildId))
                {
                    // States joined with commas, e.g. "(Unknown,Present)".
                    string installationInfo = "(" + string.Join(",", from s in pk.ProductStates select s.ToString()) + ")";
                    var otherThanOne = from bi in pk.Dependents where bi.BundleId != this.ownBuildId select bi;
                    foreach (var bi in otherThanOne)
                    {
                        DateTime? time = GetDependentTime(pk.Key, bi.BundleId);
                        // A missing time leaves the date blank in the rem line.
                        string strDateTime = time.HasValue ? time.Value.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty;
                        string bundleInfo = bi.GetInfoString();
                        builder.AppendLine("rem On " + strDateTime + ", the Package " + (pk.ProductName??pk.Key) + installationInfo + " has been blocked from uninstall by " + bi.BundleId + ". " + bundleInfo +". The next line removes this request.");
                        // HKEY_CLASSES_ROOT merges the machine's SOFTWARE\Classes, so this path
                        // reaches the entry whose time was read from HKLM above.
                        builder.AppendLine("reg delete HKEY_CLASSES_ROOT\\Installer\\Dependencies\\" + pk.Key + "\\Dependents\\" + bi.BundleId + " /f");
                    }

                    writtenBatch = true;
                }
            }
            string strBatch = writtenBatch ? builder.ToString() : string.Empty;
            return strBatch;
        }

        /// <summary>
        /// Writes an uninstall block for each key with a measured installation, i.e. each package
        /// found Present by CollectDependents: msiexec /x by product code with a verbose log,
        /// removal of its install source, and deletion of the own bundle's claim. Returns empty
        /// text when no block was written.
        /// </summary>
        public string GetBatchForRemovalOfInstalledMsi(string additional)
        {
            var engineModel = ServiceProvider.EngineModel;
            List<string> completeList = new List<string>();
            string bundleSpec = string.IsNullOrEmpty(additional) ? string.Empty : "( " + additional + " )";
            completeList.Add("REM List of Msi elements of current installation. " + bundleSpec + ". ");
            int iLog = 0;
            foreach (ProviderKey pk in from pi in this.keys where pi.ProductInstallations != null select pi)
            {
                // Each msiexec run gets its own log name, numbered E00, E01 and so on, carrying
                // the package id.
                string logName = engineModel.GetLogPath($"E{iLog:D2}_{pk.PackageId}");
                iLog++;

                completeList.Add("rem Package " + pk.ProductName);
                completeList.Add("start /wait msiexec /x " + pk.Key + " /passive /L*vx \"" + logName + "\"");
                // The install source folder is removed only when its path contains "Package
                // Cache"; otherwise, or when it is null, the line is written commented out.
                completeList.Add((pk.ProductInstallations?.InstallSource?.IndexOf("Package Cache", StringComparison.OrdinalIgnoreCase) >= 0) ? "rmdir /s /q \"" + pk.ProductInstallations.InstallSource + "\"" : "rem rmdir /s /q \"" + pk.ProductInstallations.InstallSource + "\"");
                // Only the own claim is deleted here; foreign claims are handled by
                // GetBatchForDeletingOfForeignDependents.
                if (pk.Dependents.Any(p => p.BundleId == this.ownBuildId))
                {
                    completeList.Add("reg delete HKEY_CLASSES_ROOT\\Installer\\Dependencies\\" + pk.Key + "\\Dependents\\" + ownBuildId + " /f");
                }
            }

            StringBuilder sb;
            // A list holding only the header means no package qualified, so empty text is
            // returned.
            if (completeList.Count > 1)
            {
                sb = new StringBuilder();
                foreach (string i in completeList) { sb.AppendLine(i); }
            }
            else
            {
                sb = new StringBuilder(string.Empty);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the slot of key, claiming the first empty slot for a new key, and throws when
        /// all slots hold other keys; since slots fill in order, the first null Key marks the end
        /// of the used part.
        /// </summary>
        private int GetProviderKey(string key)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                if (this.keys[i].Key == key)
                {
                    return i;
                }
                if (this.keys[i].Key == null)
                {
                    this.keys[i].Key = key;
                    return i;
                }
            }
            throw new Exception("No more space for provider key.");
        }
    }
}
