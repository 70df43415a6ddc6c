using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Models;
using Dormerio.Properties;
using Dormerio.ViewModels;
using Dormerio.Views;
using System.Collections.Generic;

namespace Dormerio
{
    /// <summary>
    /// A settings setup flow
    /// It is called when user has already installed Dormerio and needs to re-configure the settings
    /// In this flow the user can navigate to each page and configure the installation
    /// </summary>
    public class SettingsSetupFlow : AbstractInstallationFlow
    {
        /// <summary>
        /// Initializes a new instance of the SettingsSetupFlow class.
        /// </summary>
        public SettingsSetupFlow() : base()
        {
            var commands = ServiceProvider.Current.GetService<CommandViewModel>(ErrorAction.Exception);

            // This is the only shared step, so index 0 of every flow is UpgradeView.
            this.Steps.Add(new FlowStep(typeof(UpgradeView), new List<InstallationState>() { InstallationState.Waiting }, commands.UpgradeViewContinue, this.InstallationViewModel.CloseCommand));

            // Appended after UpgradeView, these take flow indexes 1 (EULA) and 2 (options).
            this.DescriptionToSteps.Add(FlowDescription.SettingsSetup, new List<FlowStep>()
            {
                new FlowStep(typeof(EulaView), new List<InstallationState>() { InstallationState.Waiting },  null, this.InstallationViewModel.CloseCommand),
                new FlowStep(typeof(OptionsView), new List<InstallationState>() { InstallationState.Waiting },  commands.StoreSettingsCommand, this.InstallationViewModel.CloseCommand),
            });

            // Each crumb index refers to a position in the merged flow. Home spans 0 to 1 (upgrade
            // and EULA) and Settings spans 2 only; the last argument is the navigation target that
            // is compared in CanNavigateToBreadCrump.
            this.DescriptionToBreadCrumbs.Add(FlowDescription.SettingsSetup, new List<BreadCrumbModel>()
            {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false, 0, 1, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Settings, false, 2, 2, 2),
            });
        }
    }
}
