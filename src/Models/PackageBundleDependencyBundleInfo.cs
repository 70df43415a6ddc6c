namespace Dormerio.Models
{
    using System;
    using Dormerio.Contracts;
    using Dormerio.Helper.PrettyException;
    using Dormerio.Service;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Microsoft.Win32;

    /// <summary>
    /// encapsulates different methods for Setup logging and reporting via collectio of key/value pairs.
    /// </summary>
    public class PackageBundleDependencyBundleInfo
    {
        private readonly string bundleId;
        private string displayName;
        private string displayVersion;
        private string publisher;
        private string uninstallString;
        private string cachePath;
        private bool keyExist;

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageBundleDependencyBundleInfo"/> class.
        /// </summary>
        /// <param name="bundleId">The product id of a bundle.</param>
        /// <param name="arpKey">A handle to the Registry hive "HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall.</param>
        public PackageBundleDependencyBundleInfo(string bundleId, RegistryKey arpKey)
        {
            this.bundleId = bundleId;
            this.displayName = string.Empty;
            this.displayVersion = string.Empty;
            this.publisher = string.Empty;
            this.uninstallString = string.Empty;

            // keyExist is set false first, so a failed registry open in the catch below still
            // reports the key as missing.
            this.keyExist = false;
            if (arpKey == null)
            {
                try
                {
                    // The fallback open uses the 32-bit view as well, matching the key passed in
                    // by PackageBundleDependency.
                    using (RegistryKey hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        using (arpKey = hklm32.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            this.GetContent(arpKey);
                        }
                    }
                }
                catch (Exception e)
                {
                    ILoggingService iLoggingService = ServiceProvider.ILoggingService;
                    _ = iLoggingService.Log(LogLevel.Verbose, System.Reflection.MethodBase.GetCurrentMethod(), "Reading of registry failed: " + e.ToPrettyString(), "#L#");
                }
            }
            else
            {
                this.GetContent(arpKey);
            }
        }

        /// <summary>
        /// Gets the product id of the Uninstall key.
        /// </summary>
        public string BundleId { get => this.bundleId; }

        /// <summary>
        /// Gets  the display name of the product.
        /// </summary>
        public string DisplayName { get => this.displayName; }

        /// <summary>
        /// Gets the display version of the product.
        /// </summary>
        public string DisplayVersion { get => this.displayVersion; }

        /// <summary>
        /// Gets the publisher of the product.
        /// </summary>
        public string Publisher { get => this.publisher; }

        /// <summary>
        /// Gets the uninstallString of the product.
        /// </summary>
        public string UninstallString { get => this.uninstallString; }

        /// <summary>
        /// Gets a value indicating whether said bundle key really exist in the registry.
        /// </summary>
        public bool KeyExist { get => this.keyExist; }

        /// <summary>
        /// Gets the cache path of the bundle executable.
        /// </summary>
        public string BundleCachePath { get => this.cachePath; }

        /// <summary>
        /// Evaluates a Uninstall key of this bundle.
        /// </summary>
        /// <param name="arpKey">A handle to the Registry hive "HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall.</param>
        public void GetContent(RegistryKey arpKey)
        {
            this.displayName = string.Empty;
            this.displayVersion = string.Empty;
            this.publisher = string.Empty;
            this.uninstallString = string.Empty;
            // cachePath is reset to empty rather than null, so callers can use Length on
            // BundleCachePath without a null check.
            this.cachePath = string.Empty;

            using RegistryKey key = arpKey?.OpenSubKey(this.bundleId);
            if (key != null)
            {
                this.keyExist = true;
                try
                {
                    string[] names = key.GetValueNames();
                    foreach (string name in names)
                    {
                        try
                        {
                            RegistryValueKind kind = key.GetValueKind(name);
                            // Only REG_SZ values are taken, and the name is matched without regard
                            // to case, e.g. "DisplayName" gives "String:displayname". Expandable
                            // strings are ignored.
                            string result = kind.ToString() + ":" + name.ToLowerInvariant();
                            switch (result)
                            {
                                case "String:displayname":
                                    this.displayName = key.GetValue(name) as string;
                                    break;
                                case "String:displayversion":
                                    this.displayVersion = key.GetValue(name) as string;
                                    break;
                                case "String:publisher":
                                    this.publisher = key.GetValue(name) as string;
                                    break;
                                case "String:uninstallstring":
                                    this.uninstallString = key.GetValue(name) as string;
                                    break;
                                case "String:bundlecachepath":
                                    this.cachePath = key.GetValue(name) as string;
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.Data.Add("Value", name);
                            // The value name is attached and the exception rethrown; the outer
                            // catch logs it once, and the fields read up to that point are kept.
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.Data.Add("Key", arpKey.Name);
                    ILoggingService iLoggingService = ServiceProvider.ILoggingService;
                    _ = iLoggingService.Log(LogLevel.Verbose, System.Reflection.MethodBase.GetCurrentMethod(), "Exception reading ValueNames from Registry:" + ex.ToPrettyString(), "#L#");
                }
            }
            else
            {
                this.keyExist = false;
            }
        }

        /// <overloads>
        /// An override to present the product more precisely.
        /// </overloads>
        /// <inheritdoc />
        public override string ToString()
        {
            if (this.KeyExist)
            {
                return $"Name={this.DisplayName}, Version={this.DisplayVersion}, Publisher={this.Publisher}, Key={this.BundleId}";
            }
            else
            {
                return $"Key={this.BundleId} No further information available in Add/Remove Programs.";
            }
        }
    }
}
