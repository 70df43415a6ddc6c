/*
 * Builds the upgrade wizard from two shared steps, system requirements and an upgrade view,
 * followed by a step list chosen per FlowDescription. Upgrade, UpgradeNew and UpgradeKeep each
 * register their own four-step list (EULA, options, applying and result) and their own breadcrumb
 * set, all with identical contents. Upgrade is set as the default description.
 */
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Models;
using Dormerio.Properties;
using Dormerio.ViewModels;
using Dormerio.Views;
using System.Collections.Generic; 

namespace Dormerio
{
    public class UpgradeInstallationFlow : AbstractInstallationFlow
    {
        public UpgradeInstallationFlow()
        {
            // Resolved once and used only for the upgrade view's continue command.
            CommandViewModel commandViewModel = ServiceProvider.Current.GetService<CommandViewModel>(ErrorAction.Exception);
            Steps.Add(new FlowStep(typeof(SystemReqView), new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand));
            // The only step here whose third argument comes from CommandViewModel rather than
            // InstallationViewModel.
            Steps.Add(new FlowStep(typeof(UpgradeView), new List<InstallationState>() { InstallationState.Waiting }, commandViewModel.UpgradeViewContinue, InstallationViewModel.CloseCommand));
            // Each description gets freshly built FlowStep and list objects, so no list or
            // FlowStep is shared between descriptions; only the command objects are.
            List<FlowStep> flowUpgrade = new List<FlowStep>()
            {
                new FlowStep(typeof(EulaView),new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand),
                new FlowStep(typeof(OptionsView), new List<InstallationState>() { InstallationState.Waiting }, InstallationViewModel.InstallCommand, InstallationViewModel.CloseCommand),
                new FlowStep(typeof(ApplyingView), new List<InstallationState>() { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
                new FlowStep(typeof(ResultView), new List<InstallationState>() { InstallationState.Applied, InstallationState.Failed }, InstallationViewModel.TryAgainCommand, InstallationViewModel.CloseCommand)
            };
            DescriptionToSteps.Add(FlowDescription.Upgrade, flowUpgrade);
            // Ranges 0–2, 3–3 and 4–5 span six positions, the two shared Steps plus this list's
            // four. Counted that way, Home covers system requirements, upgrade and EULA, Settings
            // covers options, and Installation covers applying and result.
            List<BreadCrumbModel> breadCrumbsUpgrade = new List<BreadCrumbModel>() {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false,0,2, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Settings,false,3,3, 3),
                new BreadCrumbModel(Resources.BreadCrumb_Installation,true,4,5)
            };
            DescriptionToBreadCrumbs.Add(FlowDescription.Upgrade, breadCrumbsUpgrade);

            // Same contents as the Upgrade list, so a change meant for every upgrade variant has
            // to be made in all three lists.
            List<FlowStep> flowUpgradeNew = new List<FlowStep>()
            {
                new FlowStep(typeof(EulaView),new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand),
                new FlowStep(typeof(OptionsView), new List<InstallationState>() { InstallationState.Waiting }, InstallationViewModel.InstallCommand, InstallationViewModel.CloseCommand),
                new FlowStep(typeof(ApplyingView), new List<InstallationState>() { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
                new FlowStep(typeof(ResultView), new List<InstallationState>() { InstallationState.Applied, InstallationState.Failed }, InstallationViewModel.TryAgainCommand, InstallationViewModel.CloseCommand)
            };
            DescriptionToSteps.Add(FlowDescription.UpgradeNew, flowUpgradeNew);
            // Matches the Upgrade breadcrumbs, so step positions map to the same crumbs whichever
            // variant is chosen.
            List<BreadCrumbModel> breadCrumbsUpgradeNew = new List<BreadCrumbModel>() {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false,0,2, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Settings,false,3,3, 3),
                new BreadCrumbModel(Resources.BreadCrumb_Installation,true,4,5)
            };
            DescriptionToBreadCrumbs.Add(FlowDescription.UpgradeNew, breadCrumbsUpgradeNew);

            List<FlowStep> flowUpgradeKeep = new List<FlowStep>()
            {
                new FlowStep(typeof(EulaView),new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand),
                new FlowStep(typeof(OptionsView), new List<InstallationState>() { InstallationState.Waiting }, InstallationViewModel.InstallCommand, InstallationViewModel.CloseCommand),
                new FlowStep(typeof(ApplyingView), new List<InstallationState>() { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
                new FlowStep(typeof(ResultView), new List<InstallationState>() { InstallationState.Applied, InstallationState.Failed }, InstallationViewModel.TryAgainCommand, InstallationViewModel.CloseCommand)
            };
            // Third copy of the same four steps, registered under UpgradeKeep.
            DescriptionToSteps.Add(FlowDescription.UpgradeKeep, flowUpgradeKeep);
            List<BreadCrumbModel> breadCrumbsUpgradeKeep = new List<BreadCrumbModel>() {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false,0,2, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Settings,false,3,3, 3),
                new BreadCrumbModel(Resources.BreadCrumb_Installation,true,4,5)
            };
            // Each description must have both a step list and a breadcrumb set registered under
            // the same key.
            DescriptionToBreadCrumbs.Add(FlowDescription.UpgradeKeep, breadCrumbsUpgradeKeep);

            // Names Upgrade, one of the three descriptions registered above, as the default.
            DefaultDescription = FlowDescription.Upgrade;
        }
    }
}
