/*
 * Holds the installer window's state (install and detection state, the chosen flow with its
 * current step, the breadcrumbs and the option groups) and turns commands and state changes into
 * flow navigation. InitFlow must run before any navigation, because ContinueCommand, StepFlow and
 * the breadcrumb methods use Flow without a null check. Every move sets CurrentStep through the
 * flow and then refreshes the IsCurrent marks of the breadcrumbs. StepFlow and InitFlow also
 * rebuild the breadcrumbs and the option groups, but the plain Continue and a breadcrumb click do
 * not. Option groups come from the option lists StringViewModel holds across the program, so
 * selecting in one place shows everywhere.
 */
namespace Dormerio.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Windows.Input;
    using Dormerio.Contracts;
    using Dormerio.Enums;
    using Dormerio.Models;
    using Dormerio.Properties;
    using Dormerio.UIFlows;
    using Microsoft.Tools.WindowsInstallerXml.UX;

    /// <summary>
    /// The window's view model: install and detection state, the flow with its current step and the breadcrumbs.
    /// </summary>
    public class RootViewModel : PropertyNotifyBase
    {
        /// <summary>
        /// Runs after each real change of InstallState: through the dispatcher service when one is
        /// found, else directly on the thread that set the state; it may be null.
        /// </summary>
        private readonly Action installStateChanged;
        /// <summary>
        /// Starts at Initializing, so setting Initializing again is ignored by the equality check
        /// and fires nothing.
        /// </summary>
        private InstallationState installState = InstallationState.Initializing;
        private FlowStep currentStep;
        private UpgradeOption upgradeViewRadio = UpgradeOption.None;
        private DetectionState detectState;
        /// <summary>
        /// Each command is created on first read by its property (??=), so bindings always get the
        /// same instance.
        /// </summary>
        private ICommand cancelCommand, continueCommand, launchUrlCommand, moreHelpCommand;

        public RootViewModel(Action installStateChanged, string licensePath, string helpPath, string[] images, bool lightSetup)
        {
            this.installStateChanged = installStateChanged;
            this.LicensePath = licensePath;
            this.HelpPath = helpPath;
            // A null list of images becomes an empty array, so readers can enumerate Images
            // without a null check.
            this.Images = images ?? new string[0];
            this.SettingsSetup = lightSetup;
        }

        public string LicensePath { get; }

        public string HelpPath { get; }

        public string[] Images { get; }

        public bool SettingsSetup { get; set; }

        /// <summary>Set by the cancel command, reset by try again; the engine's progress callbacks answer Cancel while set.</summary>
        public bool Canceled { get; set; }

        public DetectionState DetectState
        {
            get => this.detectState;
            set
            {
                this.detectState = value;
                this.OnPropertyChanged(nameof(this.DetectState));
            }
        }

        /// <summary>A change moves the flow to the page of the new state and calls back the window's owner on the window's thread.</summary>
        public InstallationState InstallState
        {
            get => this.installState;
            set
            {
                // Setting the same state again returns here: no PropertyChanged, no navigation and
                // no callback run twice.
                if (this.installState == value) return;
                this.installState = value;
                this.OnPropertyChanged(nameof(this.InstallState));
                // Before InitFlow there is neither flow nor step, so only the notification and the
                // callback happen; the flow is picked later from this state.
                if (this.Flow != null && this.CurrentStep != null)
                {
                    // When NavigateToInstallState answers null, the ?? keeps the page that is
                    // already shown.
                    this.CurrentStep = this.Flow.NavigateToInstallState(this.CurrentStep, value) ?? this.CurrentStep;
                    this.UpdateBreadCrumbCurrentState();
                }

                // When no dispatcher service comes back, the callback runs directly on the setting
                // thread.
                var dispatcherService = ServiceProvider.Current.GetService<IDispatcherService>(ErrorAction.Null);
                if (dispatcherService != null) dispatcherService.DispatchToUI(this.installStateChanged);
                else this.installStateChanged?.Invoke();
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

        /// <summary>
        /// None while no flow exists or when the flow's own description is null.
        /// </summary>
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

        /// <summary>The option groups of the options page, built for the flow by CalcInstallationOptionGroupEntries.</summary>
        public ObservableCollection<InstallationOptionGroupEntry> InstallationOptionGroups { get; } = new ObservableCollection<InstallationOptionGroupEntry>();

        /// <summary>The options that detection found installed, as (usage type, code) pairs.</summary>
        public List<Tuple<UsageType, int>> InstalledOptions { get; } = new List<Tuple<UsageType, int>>();

        /// <summary>
        /// CanExecute turns false once Canceled is set, so the cancel button disables itself after
        /// a cancel goes through.
        /// </summary>
        public ICommand CancelCommand => this.cancelCommand ??= new RelayCommand(param => this.Cancel(), param => !this.Canceled);

        /// <summary>
        /// The window's Continue: runs the step's command, else goes on to the picked sub flow, else to the next page.
        /// </summary>
        public ICommand ContinueCommand => this.continueCommand ??= new RelayCommand(param =>
        {
            // The step's own command wins over everything, even when a FlowDescription is passed
            // as parameter.
            if (this.CurrentStep?.ContinueCommand != null)
            {
                this.CurrentStep.ContinueCommand.Execute(param);
            }
            else if (param is FlowDescription description)
            {
                this.StepFlow(description);
            }
            else
            {
                // A null description asks for the next page within the current sub flow; the
                // breadcrumbs keep their entries and only get new current marks, and the option
                // groups are not rebuilt.
                this.CurrentStep = this.Flow.NavigateToDescription(this.CurrentStep, null);
                this.UpdateBreadCrumbCurrentState();
            }
        });

        /// <summary>Opens a web link, or a file such as HelpPath when it exists.</summary>
        public ICommand LaunchUrlCommand => this.launchUrlCommand ??= new RelayCommand(param => ServiceProvider.IInstaller.LaunchUrl((string)param), param => param is string uri && (uri.StartsWith("http") || File.Exists(uri)));

        /// <summary>Opens the online help, or the help file without an internet connection.</summary>
        public ICommand MoreHelpCommand => this.moreHelpCommand ??= new RelayCommand(param => ServiceProvider.IInstaller.LaunchConnectedUrl(Resources.HelpForInstallationUrl, this.HelpPath));

        /// <summary>
        /// Chooses the flow from detection, install state and launch action, and shows its first page.
        /// </summary>
        public void InitFlow()
        {
            var engineModel = ServiceProvider.EngineModel;
            // Superseded packages override everything: the MSI-version repair flow is used
            // whatever the detect state, install state, launch action or settings setup.
            this.Flow = this.RepairSuperseded
                ? new RepairMsiVersionFlow()
                : FlowFactory.CalcInstallationFlow(this.DetectState, this.InstallState, engineModel.Command.Action, ServiceProvider.PreviousDormerioViewModel.HasContent, this.SettingsSetup);
            this.CurrentStep = this.Flow.Initialize();
            // Built from the flow's own current description after Initialize, since no caller
            // picked one yet.
            this.GenerateBreadCrumbs(this.Flow.CurrentDescription);
            this.UpdateBreadCrumbCurrentState();
            // Runs after navigation so that the 'R' test in
            // GetSimplificationOfFlowForNewModifyRepair sees the sub flow just entered.
            this.CalcInstallationOptionGroupEntries(this.GetSimplificationOfFlowForNewModifyRepair(), this.InstalledOptions);
        }

        /// <summary>Moves the flow on to the pages of a sub flow.</summary>
        public void StepFlow(FlowDescription description)
        {
            this.CurrentStep = this.Flow.NavigateToDescription(this.CurrentStep, description);
            // Unlike Continue, entering a sub flow rebuilds the crumb list, as its pages differ.
            this.GenerateBreadCrumbs(description);
            this.UpdateBreadCrumbCurrentState();
            this.CalcInstallationOptionGroupEntries(this.GetSimplificationOfFlowForNewModifyRepair(), this.InstalledOptions);
        }

        public void GenerateBreadCrumbs(FlowDescription description)
        {
            // Rebuilt from scratch, so no entry from an earlier sub flow is left behind.
            this.BreadCrumbs.Clear();
            List<BreadCrumbModel> models = this.Flow?.CurrentBreadCrumbs ?? new List<BreadCrumbModel>();
            for (int i = 0; i < models.Count; i++)
            {
                // Only the last model gets true for the last position: three models give false,
                // false, true. The navigability lambda reads CurrentStep when asked, so it follows
                // the page shown at that time, not at build time.
                this.BreadCrumbs.Add(BreadCrumbEntry.Import(models[i], i == models.Count - 1, this.NavigateToBreadCrumb, m => this.Flow.CanNavigateToBreadCrumb(this.CurrentStep, m)));
            }

            // CurrentSubFlow is computed, so its change is announced here, where every sub flow
            // switch rebuilds the crumbs.
            this.OnPropertyChanged(nameof(this.CurrentSubFlow));
        }

        public void UpdateBreadCrumbCurrentState()
        {
            foreach (BreadCrumbEntry entry in this.BreadCrumbs)
            {
                // Export turns the entry back into the model the flow compares with the current
                // step.
                entry.IsCurrent = this.Flow.IsCurrentBreadCrumb(this.CurrentStep, entry.Export());
            }
        }

        /// <summary>'N' for a new installation, 'R' for a repair and 'M' for a modification.</summary>
        public char GetSimplificationOfFlowForNewModifyRepair()
        {
            // Absent wins: a missing product is always 'N', even inside a Repair sub flow.
            if (this.DetectState == DetectionState.Absent) return 'N';
            // Any other detect state gives 'R' only for the Repair sub flow and 'M' for every
            // other one, None included.
            return this.CurrentSubFlow == FlowDescription.Repair ? 'R' : 'M';
        }

        /// <summary>
        /// Selects the options that the given (usage type, code) pairs name, and builds the option groups for the flow:
        /// a repair ('R') offers only what is installed.
        /// </summary>
        public void CalcInstallationOptionGroupEntries(char flow, List<Tuple<UsageType, int>> data)
        {
            // The selection goes into the shared option lists first, so the groups built below
            // show the pairs in data as selected; both formwork usage types go through
            // SelectFormworks.
            StringViewModel.SelectCountries(StringViewModel.GetAllOfSpecificUsageType(UsageType.Country), data);
            StringViewModel.SelectLanguages(StringViewModel.GetAllOfSpecificUsageType(UsageType.Language), data);
            StringViewModel.SelectGenerals(StringViewModel.GetAllOfSpecificUsageType(UsageType.GeneralFeature), data);
            StringViewModel.SelectVendors(StringViewModel.GetAllOfSpecificUsageType(UsageType.VendorFeature), data);
            StringViewModel.SelectFormworks(StringViewModel.GetAllOfSpecificUsageType(UsageType.FormworkMevaFeature), data);
            StringViewModel.SelectFormworks(StringViewModel.GetAllOfSpecificUsageType(UsageType.FormworkPeriFeature), data);

            var features = ServiceProvider.FeatureViewModel;
            var localization = ServiceProvider.LocalizationViewModel;
            // Only 'R' changes the outcome; 'N' and 'M' build the same groups.
            bool repair = flow == 'R';
            // Cleared and refilled in place, so bindings to this same collection see the new
            // groups.
            this.InstallationOptionGroups.Clear();
            // In a repair the general features, vendors, languages and countries are narrowed by
            // data; demos and both formwork groups stay unfiltered.
            this.InstallationOptionGroups.Add(new InstallationOptionGroupEntry(Resources.Opt_Features, Resources.Opt_Features_FeatureHeadline, Resources.Opt_Features_FeatureText, repair ? StringViewModel.FilterNonInstalledGeneral(features.General, data) : features.General));
            this.InstallationOptionGroups.Add(new InstallationOptionGroupEntry(Resources.Opt_Vendors, Resources.Opt_Vendors_FeatureHeadline, Resources.Opt_Vendors_FeatureText, repair ? StringViewModel.FilterVendors(features.Vendor, data) : features.Vendor));
            this.InstallationOptionGroups.Add(new InstallationOptionGroupEntry(Resources.Opt_Demos, Resources.Opt_Demos_FeatureHeadline, Resources.Opt_Demos_FeatureText, features.Demos));
            // The formwork group has no options of its own (null) and carries Meva and Peri as sub
            // groups.
            this.InstallationOptionGroups.Add(new InstallationOptionGroupEntry(Resources.Opt_Formwork, Resources.Opt_Formwork_FeatureHeadline, Resources.Opt_Formwork_FeatureText, null, new[]
            {
                new InstallationOptionGroupEntry(Resources.Opt_Formwork_Meva, Resources.Opt_Formwork_FeatureHeadline, Resources.Opt_Formwork_FeatureText, features.FormworkMeva),
                new InstallationOptionGroupEntry(Resources.Opt_Formwork_Peri, Resources.Opt_Formwork_FeatureHeadline, Resources.Opt_Formwork_FeatureText, features.FormworkPeri),
            }));
            this.InstallationOptionGroups.Add(new InstallationOptionGroupEntry(Resources.Opt_Languages, Resources.Opt_Languages_FeatureHeadline, Resources.Opt_Languages_FeatureText, repair ? StringViewModel.FilterNonInstalledLanguages(localization.Languages, data) : localization.Languages));
            this.InstallationOptionGroups.Add(new InstallationOptionGroupEntry(Resources.Opt_Countries, Resources.Opt_Countries_FeatureHeadline, Resources.Opt_Countries_FeatureText, repair ? StringViewModel.FilterNonInstalledCountries(localization.Countries, data) : localization.Countries));
        }

        public void ClearSelection()
        {
            // Walks every UsageType value, so options of all usage types are deselected.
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
            // A crumb without NavigationIndex does nothing when clicked.
            if (model.NavigationIndex.HasValue)
            {
                // The crumb list stays as it is; only the current marks move to the page jumped
                // to.
                this.CurrentStep = this.Flow.GetStepFromIndex(model.NavigationIndex.Value);
                this.UpdateBreadCrumbCurrentState();
            }
        }

        private void Cancel()
        {
            var dialogService = ServiceProvider.Current.GetService<IDialogService>(ErrorAction.Null);
            // Only an apply in progress asks first; without a dialog service the cancel goes
            // through without asking.
            if (this.InstallState == InstallationState.Applying && dialogService != null && !this.AskCancel(dialogService))
            {
                return;
            }

            this.Canceled = true;
            // During apply only the flag is set and the installer stays open so the apply can end;
            // in any other state it closes at once.
            if (this.InstallState != InstallationState.Applying)
            {
                ServiceProvider.IInstaller.Close();
            }
        }

        /// <summary>Asks whether to cancel the apply; on yes, shows the waiting message until the apply ends.</summary>
        private bool AskCancel(IDialogService dialogService)
        {
            // Uninstall picks the uninstall texts; any other planned action, or none, gets the
            // installation texts.
            bool uninstall = ServiceProvider.EngineModel.PlannedAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall;
            if (dialogService.ShowYesNoDialog(
                    uninstall ? Resources.Dialog_Txt_CancelUninstallQuestion : Resources.Dialog_Txt_CancelInstallationQuestion,
                    uninstall ? Resources.Dialog_Title_CancelUninstall : Resources.Dialog_Title_CancelInstallation) != System.Windows.MessageBoxResult.Yes)
            {
                // Any answer but Yes, such as No or closing the dialog, keeps the apply running.
                return false;
            }

            // Shown non-modal, so this returns true at once and Cancel goes on to set the flag.
            dialogService.ShowNonModal(new Dialogs.SimpleMessage(Resources.Dialog_Txt_Canceling, uninstall ? Resources.Dialog_Title_CancelingUninstallation : Resources.Dialog_Title_CancelingInstallation));
            return true;
        }
    }
}
