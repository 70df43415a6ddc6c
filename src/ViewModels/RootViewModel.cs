namespace Dormerio.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using Dormerio.Contracts;
    using Dormerio.Enums;
    using Dormerio.Models;
    using Dormerio.UIFlows;
    using Microsoft.Tools.WindowsInstallerXml.UX;

    /// <summary>
    /// The window's view model: install and detection state, the flow with its current step and the breadcrumbs.
    /// </summary>
    public class RootViewModel : PropertyNotifyBase
    {
        private readonly Action installStateChanged;
        private InstallationState installState = InstallationState.Initializing;
        private FlowStep currentStep;
        private UpgradeOption upgradeViewRadio = UpgradeOption.None;
        private ICommand cancelCommand;

        public RootViewModel(Action installStateChanged, string licensePath, string helpPath, string[] images, bool lightSetup)
        {
            this.installStateChanged = installStateChanged;
            this.LicensePath = licensePath;
            this.HelpPath = helpPath;
            this.Images = images ?? new string[0];
            this.SettingsSetup = lightSetup;
        }

        public string LicensePath { get; }

        public string HelpPath { get; }

        public string[] Images { get; }

        public bool SettingsSetup { get; set; }

        /// <summary>Set by the cancel command; the engine's progress callbacks then answer Cancel.</summary>
        public bool Canceled { get; private set; }

        public DetectionState DetectState { get; set; }

        /// <summary>A change moves the flow to the page of the new state and calls back the window's owner.</summary>
        public InstallationState InstallState
        {
            get => this.installState;
            set
            {
                if (this.installState == value) return;
                this.installState = value;
                this.OnPropertyChanged(nameof(this.InstallState));
                if (this.Flow != null && this.CurrentStep != null)
                {
                    this.CurrentStep = this.Flow.NavigateToInstallState(this.CurrentStep, value) ?? this.CurrentStep;
                    this.UpdateBreadCrumbCurrentState();
                }

                this.installStateChanged?.Invoke();
            }
        }

        public IInstallationFlow Flow { get; private set; }

        public FlowStep CurrentStep
        {
            get => this.currentStep;
            set
            {
                this.currentStep = value;
                this.OnPropertyChanged(nameof(this.CurrentStep));
            }
        }

        public FlowDescription CurrentSubFlow => this.Flow?.CurrentDescription ?? FlowDescription.None;

        public UpgradeOption UpgradeViewRadio
        {
            get => this.upgradeViewRadio;
            set
            {
                this.upgradeViewRadio = value;
                this.OnPropertyChanged(nameof(this.UpgradeViewRadio));
            }
        }

        /// <summary>Packages of an older MSI version are still installed: only the MSI-version repair can go on.</summary>
        public bool RepairSuperseded => ServiceProvider.DetectionModel.DataRef.Superseded.Any();

        public ObservableCollection<BreadCrumbEntry> BreadCrumbs { get; } = new ObservableCollection<BreadCrumbEntry>();

        public ICommand CancelCommand => this.cancelCommand ??= new RelayCommand(param => this.Cancel(), param => !this.Canceled);

        /// <summary>
        /// Chooses the flow from detection, install state and launch action, and shows its first page.
        /// </summary>
        public void InitFlow()
        {
            var engineModel = ServiceProvider.EngineModel;
            this.Flow = this.RepairSuperseded
                ? new RepairMsiVersionFlow()
                : FlowFactory.CalcInstallationFlow(this.DetectState, this.InstallState, engineModel.Command.Action, ServiceProvider.PreviousDormerioViewModel.HasContent, this.SettingsSetup);
            this.CurrentStep = this.Flow.Initalize();
            this.GenerateBreadCrumbs(this.Flow.CurrentDescription);
            this.UpdateBreadCrumbCurrentState();
        }

        /// <summary>Moves the flow on to the pages of a sub flow.</summary>
        public void StepFlow(FlowDescription description)
        {
            this.CurrentStep = this.Flow.NavigateToDescription(this.CurrentStep, description);
            this.GenerateBreadCrumbs(description);
            this.UpdateBreadCrumbCurrentState();
        }

        public void GenerateBreadCrumbs(FlowDescription description)
        {
            this.BreadCrumbs.Clear();
            List<BreadCrumbModel> models = this.Flow?.CurrentBreadCrumbs ?? new List<BreadCrumbModel>();
            for (int i = 0; i < models.Count; i++)
            {
                this.BreadCrumbs.Add(BreadCrumbEntry.Import(models[i], i == models.Count - 1, this.NavigateToBreadCrumb, m => this.Flow.CanNavigateToBreadCrump(this.CurrentStep, m)));
            }

            this.OnPropertyChanged(nameof(this.CurrentSubFlow));
        }

        public void UpdateBreadCrumbCurrentState()
        {
            foreach (BreadCrumbEntry entry in this.BreadCrumbs)
            {
                entry.IsCurrent = this.Flow.IsCurrentBreadCrumb(this.CurrentStep, entry.Export());
            }
        }

        /// <summary>'N' for a new installation, 'R' for a repair and 'M' for a modification.</summary>
        public char GetSimplificationOfFlowForNewModifyRepair()
        {
            if (this.DetectState == DetectionState.Absent) return 'N';
            return this.CurrentSubFlow == FlowDescription.Repair ? 'R' : 'M';
        }

        /// <summary>Selects the options that the given (usage type, code) pairs name.</summary>
        public void CalcInstallationOptionGroupEntries(char flow, List<Tuple<UsageType, int>> data)
        {
            StringViewModel.SelectCountries(StringViewModel.GetAllOfSpecificUsageType(UsageType.Country), data);
            StringViewModel.SelectLanguages(StringViewModel.GetAllOfSpecificUsageType(UsageType.Language), data);
            StringViewModel.SelectGenerals(StringViewModel.GetAllOfSpecificUsageType(UsageType.GeneralFeature), data);
            StringViewModel.SelectVendors(StringViewModel.GetAllOfSpecificUsageType(UsageType.VendorFeature), data);
            StringViewModel.SelectFormworks(StringViewModel.GetAllOfSpecificUsageType(UsageType.FormworkMevaFeature), data);
            StringViewModel.SelectFormworks(StringViewModel.GetAllOfSpecificUsageType(UsageType.FormworkPeriFeature), data);
        }

        public void ClearSelection()
        {
            foreach (UsageType usageType in Enum.GetValues(typeof(UsageType)))
            {
                foreach (StringViewModel option in StringViewModel.GetAllOfSpecificUsageType(usageType))
                {
                    option.Selection = false;
                }
            }
        }

        private void NavigateToBreadCrumb(BreadCrumbModel model)
        {
            if (model.NavigationIndex.HasValue)
            {
                this.CurrentStep = this.Flow.GetStepFromIndex(model.NavigationIndex.Value);
                this.UpdateBreadCrumbCurrentState();
            }
        }

        private void Cancel()
        {
            this.Canceled = true;
            if (this.InstallState != InstallationState.Applying)
            {
                ServiceProvider.IInstaller.Close();
            }
        }
    }
}
