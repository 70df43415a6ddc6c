namespace Dormerio.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    /// <summary>
    /// Stores to allow content analysis and encapsulates different methods for Setup logging and
    /// reporting via MessageBox and HTML page.
    /// </summary>
    public class PackageBundleDependencyContentSummary
    {
        /// <summary>
        /// The bundle id of this setup.
        /// </summary>
        private readonly string ownBuildId;

        /// <summary>
        /// Stores the links to packages and bundle.
        /// </summary>
        private readonly IDictionary<string, HashSet<PackageBundleDependencyBundleInfo>> dependencies;

        /// <summary>
        /// Stores the name to product.
        /// </summary>
        private readonly IDictionary<string, string> productNames;

        /// <summary>
        /// Stores states of the products.
        /// </summary>
        private IDictionary<string, List<PackageState>> states;

        /// <summary>
        /// Stores product inatallation infor for specific setups.
        /// </summary>
        private IDictionary<string, LocalMachine.PartofProductInstallation> productInstallations;

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageBundleDependencyContentSummary"/> class.
        /// </summary>
        /// <param name="ownBuildId">The current Bundle id.</param>
        /// <param name="dependencies">The content of the Dependents registry rreference.</param>
        /// <param name="productNameByPackageId">The displayname of the product.</param>
        /// <param name="packateStateByPackageId">The state of the package.</param>
        /// <param name="productInstallations">The data from the PackageBundleDepnendency.</param>
        public PackageBundleDependencyContentSummary(string ownBuildId, IDictionary<string, HashSet<PackageBundleDependencyBundleInfo>> dependencies, IDictionary<string, string> productNameByPackageId, IDictionary<string, List<PackageState>> packateStateByPackageId, IDictionary<string, LocalMachine.PartofProductInstallation> productInstallations)
        {
            this.ownBuildId = ownBuildId;
            this.dependencies = dependencies;
            this.productNames = productNameByPackageId;
            this.states = packateStateByPackageId;
            this.productInstallations = productInstallations;
        }

        /// <summary>
        /// Package test for an obsolete dependency.
        /// </summary>
        /// <param name="packageId">The id as displayed in item details of the Package element.</param>
        /// <returns>True, if last dependency in this packageId is owned by this setup.</returns>
        public bool CheckPackage(string packageId)
        {
            // A package with no Dependents entry counts as clean.
            if (this.dependencies.ContainsKey(packageId))
            {
                // A single dependent is clean only when it is this setup; two or more dependents
                // are always reported, even if one of them is this setup.
                if (this.dependencies[packageId].Count == 1 && this.dependencies[packageId].FirstOrDefault()?.BundleId != this.ownBuildId)
                {
                    return false;
                }

                if (this.dependencies[packageId].Count > 1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Bundle test for any obsolete dependencies.
        /// </summary>
        /// <returns>True, if there is any  HKEY_LOCAL_MACHINE\SOFTWARE\Classes\Installer\Dependencies\<see cref="this.ownBuildId"/> key and its not alone.</returns>
        public bool CheckWarning()
        {
            bool result = false;
            // Every package is checked in full without stopping early; the result is true if at
            // least one package fails.
            foreach (string packageId in this.dependencies.Keys)
            {
                if (!this.CheckPackage(packageId))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        ///  Shows a warning.
        /// </summary>
        /// <param name="additional">Addition information.</param>
        /// <returns>The message to be displayed.</returns>
        public string GetReport(string additional)
        {
            StringBuilder result = new StringBuilder();
            bool isFilled = false;
            // additional is wrapped in parentheses, e.g. "x" gives "( x )".
            string addition = (string.IsNullOrEmpty(additional)) ? string.Empty : $"( {additional} )";
            result.AppendLine($"Remnants of previous versions or other installations {addition}. ");
            foreach (string packageId in this.dependencies.Keys.Where(key => !this.CheckPackage(key)))
            {
                string stateToReport = (this.states.TryGetValue(packageId, out List<PackageState> states)) ? $"({string.Join(",", states.Select(s => s.ToString()))})" : string.Empty;
                foreach (PackageBundleDependencyBundleInfo info in this.dependencies[packageId])
                {
                    // This setup's own dependent entry is left out, so the reg delete lines remove
                    // only entries from other bundles.
                    if (info.BundleId != this.ownBuildId)
                    {
                        result.AppendLine((this.productNames.TryGetValue(packageId, out string productProblem)) ? $"rem Package {productProblem} {stateToReport} by Bundle {info.ToString()}" : $"rem Package  {stateToReport} by Bundle {info.ToString()}");
                        result.AppendLine($@"reg delete HKEY_CLASSES_ROOT\Installer\Dependencies\{packageId}\Dependents\{info.BundleId} /f");
                    }
                }

                isFilled = true;
            }

            // A header with no package lines gives an empty string, so callers can test for
            // emptiness.
            string report = (isFilled) ? result.ToString() : string.Empty;

            return report;
        }

        /// <summary>
        ///  Reports all MSI elements of this setup.
        /// </summary>
        /// <param name="additional">Addition information.</param>
        /// <param name="muo">Indicates whether this report should be commented ou.</param>
        /// <returns>The message to be displayed.</returns>
        public string GetUninstall(string additional, MsiUninstallOption muo)
        {
            List<string> items = new List<string>();
            string addition = (string.IsNullOrEmpty(additional)) ? string.Empty : $"( {additional} )";
            string commented = (muo == MsiUninstallOption.Commented) ? "rem " : string.Empty;
            items.Add($"List of Msi elements of this log file {addition}. ");
            // Only packages that were named and measured as present produce lines.
            foreach (KeyValuePair<string, string> product in this.productNames)
            {
                if (this.productInstallations.TryGetValue(product.Key, out LocalMachine.PartofProductInstallation productInstallation))
                {
                    items.Add($"rem Package {product.Value}");
                    // With the Commented option every command line, msiexec, rmdir and reg delete,
                    // is commented out.
                    items.Add($"{commented}start /wait msiexec /x {product.Key} /passive");
                    // rmdir is active only for sources inside a Package Cache folder; any other
                    // location is written only as a remark.
                    items.Add((productInstallation.InstallSource.IndexOf("Package Cache", System.StringComparison.OrdinalIgnoreCase) >= 0) ? $"{commented}rmdir /s /q \"{productInstallation.InstallSource}\"" : $"rem rmdir /s /q \"{productInstallation.InstallSource}\"");
                    if (this.dependencies.TryGetValue(product.Key, out HashSet<PackageBundleDependencyBundleInfo> bundleInfos))
                    {
                        if (bundleInfos.Any(p => p.BundleId == this.ownBuildId))
                        {
                            items.Add($@"{commented}reg delete HKEY_CLASSES_ROOT\Installer\Dependencies\{product.Key}\Dependents\{this.ownBuildId} /f");
                        }

                        if (bundleInfos.Any(p => p.BundleId != this.ownBuildId))
                        {
                            items.Add($"rem Other dependency entries have been found.");
                        }
                    }
                }
            }

            string report;
            // Item 0 is the header, so a count of 1 means there were no packages and the result is
            // empty.
            if (items.Count > 1)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string line in items)
                {
                    sb.AppendLine(line);
                }

                report = sb.ToString();
            }
            else
            {
                report = string.Empty;
            }

            return report;
        }

        /// <summary>
        /// Determines the whether a Msi uninstall is commented or not.
        /// </summary>
        public enum MsiUninstallOption
        {
            /// <summary>
            /// Commands are active.
            /// </summary>
            Included,

            /// <summary>
            /// Commands are commented out.
            /// </summary>
            Commented,
        }
    }
}
