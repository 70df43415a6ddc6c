/*
 * Reads Windows Installer and registry state for products and bundles and turns it into region,
 * country and feature data. SplitProductName parses a product name into a Region and a
 * three-letter code. GetRegionCountryFeaturesFromUuid measures each product code through the
 * shared LocalMachine and keeps only products that have local features and whose names the
 * supplied splitter accepts. The other methods read one product's Local and Absent features, turn
 * dependency strings into GUIDs, and list dependency provider keys under HKLM whose Dependents
 * list names a given bundle. No method keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Helper.PrettyException;
using Dormerio.Models;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace Dormerio.Services
{
    public static class BundleService
    {
        /// <summary>
        /// Split the ProductName of windows installer
        /// </summary>
        /// <param name="name"></param>
        /// <returns>region and country code, or null</returns>
        public static Tuple<Region, string> SplitProductName(string name)
        {
            // Split at '-'
            var name_parts = name.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            // A name with no '-' is accepted only when it parses case-insensitively as a Region
            // that is Pcc, Prg or Pea, and the country part is then empty. A null name throws at
            // the Split above. Empty segments from doubled or edge dashes are dropped, so "-Pcc-"
            // is treated as "Pcc".
            if (name_parts.Length == 1 && Enum.TryParse(name_parts[0], true, out Region ri))
            {
                switch (ri)
                {
                    case Region.Pcc:
                    case Region.Prg:
                    case Region.Pea:
                        return Tuple.Create(ri, string.Empty);

                    default:
                        return null;
                }
            }

            // e.x. Test_Product_Folder-AEC-PEA-2018.0
            if (name_parts.Length > 2)
            {
                //Use the last parts, and be compatible to optional "component"
                Array.Reverse(name_parts);
                // After reversing, index 0 is the last segment and index 1 the one before it. The
                // recursive call gets text with no '-', so it succeeds only for a bare Pcc, Prg or
                // Pea. For example, "Folder-AEC-PEA" reverses to [PEA, AEC, Folder] and returns
                // (Pea, "").
                var comparable = SplitProductName(name_parts[0]);

                // abort when cannot have further build
                if (comparable != null)
                {
                    return comparable;
                }

                // Check if the second last part of the name is an enum and the last one is the country ISO code
                if (Enum.TryParse(name_parts[1], true, out Region regt) && name_parts[0].Length == 3)
                {
                    // "Prod-Pcc-DEU" reverses to [DEU, Pcc, Prod]. DEU gives null in the recursive
                    // call, Pcc parses and DEU has three characters, so the result is (Pcc,
                    // "DEU"). The length is the only test made on the country code.
                    return Tuple.Create(regt, name_parts[0]);
                }

                return null;
            }

            // Names with exactly two segments, such as "Prod-Pcc", reach this line and give null.
            return null;
        }

        /// <summary>
        /// Select the region, country and selected features from uuid list
        /// </summary>
        /// <param name="inputs"></param>
        /// <returns></returns>
        public static List<Tuple<Region, string, List<string>>> GetRegionCountryFeaturesFromUuid(List<Guid> inputs, Func<string, Tuple<Region, string>> splitProductName)
        {
            LocalMachine lm = ServiceProvider.LocalMachine;

            List<Tuple<Region, string, List<string>>> output = [];

            foreach (var uuid in inputs)
            {
                // The "B" format puts braces around the hyphenated digits before the code is
                // measured through the shared LocalMachine.
                LocalMachine.FeaturesOfProductCode foc = lm.MeasureProductCode(uuid.ToString("B"));
                // A product is skipped when measuring returns null, when it has no local features,
                // or when the splitter rejects its name. The splitter is a parameter, so any
                // function with SplitProductName's signature can be passed.
                if (foc != null)
                {
                    List<string> features = foc.LocalFeatures;
                    if (features.Count > 0)
                    {
                        Tuple<Region, string> region_country = splitProductName(foc.Name);
                        if (region_country != null)
                        {
                            output.Add(Tuple.Create(region_country.Item1, region_country.Item2, features));
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Queries the installed state for the specified product for all instances of the product
        /// </summary>
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/msi/installed-state-of-a-product"/>
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msigetfeaturestatea"/>
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msigetfeaturestateexw"/>
        /// <param name="productCode">Specifies the product code of the product to query. </param>
        /// <returns>ProductName, List<Installedfeature>, List<Absentfeature></returns>
        public static Tuple<string, List<string>, List<string>> GetSelectedFeaturesFromUuid(string productCode)
        {
            // Prevent Unable to locate assembly 'Microsoft.Deployment.WindowsInstaller' when accessing from UninstallViewModel.

            Microsoft.Deployment.WindowsInstaller.ProductInstallation pi = new Microsoft.Deployment.WindowsInstaller.ProductInstallation(productCode);
            string productName = pi.ProductName;

            List<string> iList = [], aList = [];
            var features = pi.Features;
            foreach (var feature in features)
            {
                // Only features in state Local or Absent are sorted; any other install state is
                // left out of both lists.
                switch (feature.State)
                {
                    case Microsoft.Deployment.WindowsInstaller.InstallState.Local:
                        iList.Add(feature.FeatureName);
                        break;

                    case Microsoft.Deployment.WindowsInstaller.InstallState.Absent:
                        aList.Add(feature.FeatureName);
                        break;
                }
            }
            // Item1 is the product name as Windows Installer reports it, Item2 the local features
            // and Item3 the absent ones.
            return Tuple.Create(productName, iList, aList);
        }

        public static List<Guid> SelectUuidFromDependency(LocalMachine.DependenciesOfProvider dop)
        {
            List<Guid> output = [];
            foreach (var dependent in dop.Dependencies)
            {
                // Entries that are not GUID text are dropped without notice, so the output can be
                // shorter than the input; input order is kept.
                if (Guid.TryParse(dependent, out var uuid))
                {
                    output.Add(uuid);
                }
            }
            return output;
        }

        public static Tuple<string, List<string>> GetDependenciesWhereHasBundle(string bundleId)
        {
            List<string> dependencies = new();

            const string dependencies_key = @"SOFTWARE\Classes\Installer\Dependencies\";
            try
            {
                string dependents_key = @"\Dependents\" + bundleId;
                using (RegistryKey lk = Registry.LocalMachine.OpenSubKey(dependencies_key))
                {
                    // When the Dependencies key does not exist, the list stays empty.
                    if (lk != null)
                    {
                        string[] localDependents = lk.GetSubKeyNames();
                        foreach (string key in localDependents)
                        {
                            // The path becomes
                            // SOFTWARE\Classes\Installer\Dependencies\<provider>\Dependents\<bundleId>,
                            // and a provider is kept when that key opens. For provider "P" and
                            // bundle "{B}", the path checked is ...\Dependencies\P\Dependents\{B}.
                            string fullkey = dependencies_key + key + dependents_key;
                            using (RegistryKey
                                ldependent = Registry.LocalMachine.OpenSubKey(fullkey))
                                {
                                    if (ldependent != null)
                                    {
                                        dependencies.Add(key);
                                    }
                                }
                        }
                    }
                }
            }
            catch (Exception ex) // for OpenSubKey(dependencies_key) and OpenSubKey(fullkey)
            {
                // Any exception while opening keys is logged and ends the scan, but providers
                // already found are still returned.
                ServiceProvider.ILoggingService.Log(LogLevel.Standard, ex.ToPrettyString(), "#L#");
            }
            // Item1 is the base key path with its trailing backslash; Item2 holds only provider
            // subkey names relative to it.
            return Tuple.Create(dependencies_key, dependencies);
        }
    }
}
