namespace Dormerio.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using Dormerio.Enums;
    using Dormerio.Models;
    using Dormerio.Models.PreviousDormerio;
    using Dormerio.Services.PreviousDormerio;
    using Microsoft.Tools.WindowsInstallerXml.UX;

    /// <summary>
    /// The earlier installation that an upgrade takes its settings from: the newest installed trace of upgrade.h.
    /// </summary>
    public class PreviousDormerioViewModel : PropertyNotifyBase
    {
        public bool HasContent => this.Active != null;

        public string DisplayName => this.Active?.DisplayName;

        public bool IsWorkgroup => this.Active?.IsWorkgroup ?? false;

        public string CentralPath => this.Active?.PathNet;

        public string ProgramPath => this.Active?.PathProgramFiles;

        public string Country => this.Active?.CountryLanguage[0];

        public string Language => this.Active?.CountryLanguage[1];

        public List<string> NonDefaultCountry => this.Active?.AdditionalCountries ?? new List<string>();

        public List<string> NonDefaultLanguage => this.Active?.AdditionalLanguage ?? new List<string>();

        /// <summary>The product code of an earlier bundle; empty when the earlier installation came without one.</summary>
        public string BundleId => ServiceProvider.DetectionModel.BundlePreviousDormerio.FirstOrDefault()?.ProductCode ?? string.Empty;

        /// <summary>An earlier installation that no bundle installed (the licence-protected setup before the bundles).</summary>
        public bool FromWibu => this.HasContent && string.IsNullOrEmpty(this.BundleId);

        /// <summary>
        /// What an upgrade (which replaces the earlier bundle) or a new installation with the earlier settings (DataCopy)
        /// takes over from the earlier installation.
        /// </summary>
        public PlanModel PlanModel => new PlanModel
        {
            IanType = ServiceProvider.RootViewModel.UpgradeViewRadio == UpgradeOption.Upgrade ? "UPD" : "NEW",
            IanTypeUgrCopy = ServiceProvider.RootViewModel.UpgradeViewRadio == UpgradeOption.DataCopy ? 1 : 0,
            IanPreviousDormerio = this.Active?.NewPreviousAllpanForItsAllNew(),
            BundlePreviousDormerio = ServiceProvider.RootViewModel.UpgradeViewRadio == UpgradeOption.Upgrade ? this.BundleId : string.Empty,
        };

        private ReadTracesOfAnInstallation Active => this.GetTracesOfDetectedPrevious().OrderBy(t => t.MainRelease).LastOrDefault();

        public IEnumerable<ReadTracesOfAnInstallation> GetTracesOfDetectedPrevious()
        {
            LocalMachine localMachine = ServiceProvider.LocalMachine;
            if (localMachine.AllPrevious.Count == 0)
            {
                new ReadUpgradeH().NewReadTracesOfAnInstallationInLocalMachine(localMachine);
            }

            return localMachine.AllPrevious.Where(t => t != null && t.IsInstalled);
        }
    }
}
