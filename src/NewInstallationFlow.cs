using Dormerio.Contracts;
using Dormerio.Customer.Services;
using Dormerio.Enums;
using Dormerio.Models;
using Dormerio.Properties;
using Dormerio.ViewModels;
using Dormerio.Views;
using System.Collections.Generic;

namespace Dormerio
{
    /// <summary>
    /// Linear six-step flow with no per-description steps, so the breadcrumbs sit under
    /// FlowDescription.None.
    /// </summary>
    public class NewInstallationFlow : AbstractInstallationFlow
    {
        public NewInstallationFlow()
        {
            Steps.Add(new FlowStep(typeof(SystemReqView), new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand));
            Steps.Add(new FlowStep(typeof(WelcomeView), new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand));
            Steps.Add(new FlowStep(typeof(EulaView), new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand));
            Steps.Add(new FlowStep(typeof(OptionsView), new List<InstallationState>() { InstallationState.Waiting }, InstallationViewModel.InstallCommand, InstallationViewModel.CloseCommand));
            Steps.Add(new FlowStep(typeof(ApplyingView), new List<InstallationState>() { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand));
            Steps.Add(new FlowStep(typeof(ResultView), new List<InstallationState>() { InstallationState.Applied, InstallationState.Failed }, InstallationViewModel.TryAgainCommand, InstallationViewModel.CloseCommand));
            // Home covers steps 0 to 2 (requirements, welcome, EULA), Settings covers step 3
            // (options), and Installation covers steps 4 to 5. These match the upgrade flows
            // because both have six steps in the same positions.
            List<BreadCrumbModel> breadCrumbsDefault = new List<BreadCrumbModel>() {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false,0,2, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Settings,false,3,3, 3),
                new BreadCrumbModel(Resources.BreadCrumb_Installation,true,4,5)
            };
            DescriptionToBreadCrumbs.Add(FlowDescription.None, breadCrumbsDefault);
        }
    }
    /// <summary>
    /// Common step 0 is ModifyView. Each description then adds Options, Applying and Result as
    /// steps 1 to 3, and the breadcrumbs are 0, 1 and 2 to 3.
    /// </summary>
    public class ModifyInstallationFlow : AbstractInstallationFlow
    {
        public ModifyInstallationFlow() : this(FlowDescription.Modify)
        {
        }
        /// <summary>
        /// Allows starting directly in Repair, Uninstall or Resume. The value must be one of the
        /// keys added below.
        /// </summary>
        public ModifyInstallationFlow(FlowDescription defaultDescription) : base()
        {
            Steps.Add(new FlowStep(typeof(ModifyView), new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand));
            List<FlowStep> flowModify = new List<FlowStep>()
            {
                new FlowStep(typeof(OptionsView), new List<InstallationState>() { InstallationState.Waiting }, InstallationViewModel.ModifyCommand, InstallationViewModel.CloseCommand),
                new FlowStep(typeof(ApplyingView), new List<InstallationState>() { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
                new FlowStep(typeof(ResultView), new List<InstallationState>() { InstallationState.Applied, InstallationState.Failed }, InstallationViewModel.TryAgainCommand, InstallationViewModel.CloseCommand)
            };
            DescriptionToSteps.Add(FlowDescription.Modify, flowModify);
            List<BreadCrumbModel> breadCrumbsModify = new List<BreadCrumbModel>() {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false,0,0, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Settings,false,1,1, 1),
                new BreadCrumbModel(Resources.BreadCrumb_Modifying,true,2,3)
            };
            DescriptionToBreadCrumbs.Add(FlowDescription.Modify, breadCrumbsModify);

            List<FlowStep> flowRepair = new List<FlowStep>()
            {
                new FlowStep(typeof(OptionsView), new List<InstallationState>() { InstallationState.Waiting }, InstallationViewModel.RepairCommand, InstallationViewModel.CloseCommand),
                new FlowStep(typeof(ApplyingView), new List<InstallationState>() { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
                new FlowStep(typeof(ResultView), new List<InstallationState>() { InstallationState.Applied, InstallationState.Failed }, InstallationViewModel.TryAgainCommand, InstallationViewModel.CloseCommand)
            };
            DescriptionToSteps.Add(FlowDescription.Repair, flowRepair);
            List<BreadCrumbModel> breadCrumbsRepair = new List<BreadCrumbModel>() {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false,0,0, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Settings,false,1,1, 1),
                new BreadCrumbModel(Resources.BreadCrumb_Repairing,true,2,3)
            };
            DescriptionToBreadCrumbs.Add(FlowDescription.Repair, breadCrumbsRepair);

            // The uninstall result step uses CloseCommand for both actions, so no retry is offered
            // after uninstalling.
            List<FlowStep> flowUninstall = new List<FlowStep>()
            {
                new FlowStep(typeof(OptionsView), new List<InstallationState>() { InstallationState.Waiting }, InstallationViewModel.UninstallCommand, InstallationViewModel.CloseCommand),
                new FlowStep(typeof(ApplyingView), new List<InstallationState>() { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
                new FlowStep(typeof(UninstallResultView), new List<InstallationState>() { InstallationState.Applied, InstallationState.Failed }, InstallationViewModel.CloseCommand, InstallationViewModel.CloseCommand)
            };
            DescriptionToSteps.Add(FlowDescription.Uninstall, flowUninstall);
            List<BreadCrumbModel> breadCrumbsUninstall = new List<BreadCrumbModel>() {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false,0,0, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Settings,false,1,1, 1),
                new BreadCrumbModel(Resources.BreadCrumb_Uninstalling,true,2,3)
            };
            DescriptionToBreadCrumbs.Add(FlowDescription.Uninstall, breadCrumbsUninstall);

            // The Applying step also matches Waiting, so a resumed run can show the applying view
            // before the engine reports Applying.
            List<FlowStep> flowResume = new List<FlowStep>()
            {
                new FlowStep(typeof(OptionsView), new List<InstallationState>() { InstallationState.Waiting }, InstallationViewModel.UninstallCommand, InstallationViewModel.CloseCommand),
                new FlowStep(typeof(ApplyingView), new List<InstallationState>() { InstallationState.Applying,InstallationState.Waiting }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
                new FlowStep(typeof(ResultView), new List<InstallationState>() { InstallationState.Applied, InstallationState.Failed }, InstallationViewModel.TryAgainCommand, InstallationViewModel.CloseCommand)
            };
            DescriptionToSteps.Add(FlowDescription.Resume, flowResume);
            List<BreadCrumbModel> breadCrumbsResume = new List<BreadCrumbModel>() {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false,0,0, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Settings,false,1,1, 1),
                new BreadCrumbModel(Resources.BreadCrumb_Repairing,true,2,3)
            };
            DescriptionToBreadCrumbs.Add(FlowDescription.Resume, breadCrumbsResume);
            DefaultDescription = defaultDescription;
        }
    }
}
