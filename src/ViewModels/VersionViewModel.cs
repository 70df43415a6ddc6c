namespace Dormerio.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Input;
    using System.Xml.Linq;
    using Dormerio.Models;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Microsoft.Tools.WindowsInstallerXml.UX;

    /// <summary>
    /// Compares the installed (related) package versions with those in this bundle.
    /// </summary>
    public class VersionViewModel : PropertyNotifyBase
    {
        private ICommand installCommand;

        /// <summary>Installs this bundle over the related one.</summary>
        public ICommand InstallCommand => this.installCommand ??= new RelayCommand(param => ServiceProvider.InstallationViewModel.InstallCommand.Execute(param));

        /// <summary>The installed and the bundled version of each related package, as the update page lists them.</summary>
        public List<VersionComparison> Comparison => this.BuildVersionComparison(true, true);

        /// <summary>One entry per related package, with the installed version and/or the bundled version filled in.</summary>
        public List<VersionComparison> BuildVersionComparison(bool withRelated, bool withBundle)
        {
            XNamespace ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
            var bundled = ServiceProvider.IInstaller.BootstrapperApplicationData?.Descendants(ns + "WixPackageProperties")
                              .ToDictionary(p => (string)p.Attribute("Package"), p => (string)p.Attribute("Version"))
                          ?? new Dictionary<string, string>();
            var detection = ServiceProvider.DetectionModel;
            return detection.RelatedPackages.Select(pair => new VersionComparison(pair.Value.Operation)
            {
                Name = pair.Key,
                DisplayName = detection.GetDisplayNameOfPackageId(pair.Key),
                Related = withRelated ? pair.Value.Version?.ToString() : null,
                Bundle = withBundle && bundled.TryGetValue(pair.Key, out string version) ? version : null,
            }).ToList();
        }
    }
}
