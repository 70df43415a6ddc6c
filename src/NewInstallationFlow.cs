/*
 * Builds the wizard for a new installation as six fixed steps and one breadcrumb set, registered
 * under FlowDescription.None.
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
    public class NewInstallationFlow : AbstractInstallationFlow
    {
        public NewInstallationFlow()
        {
            // Order matters: steps run from system requirements through welcome, EULA and options
            // to applying and result. Only options and result get a non-null third argument, and
            // applying takes its last command from RootViewModel instead of InstallationViewModel.
            Steps.Add(new FlowStep(typeof(SystemReqView), new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand));
            Steps.Add(new FlowStep(typeof(WelcomeView), new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand));
            Steps.Add(new FlowStep(typeof(EulaView), new List<InstallationState>() { InstallationState.Waiting }, null, InstallationViewModel.CloseCommand));
            Steps.Add(new FlowStep(typeof(OptionsView), new List<InstallationState>() { InstallationState.Waiting }, InstallationViewModel.InstallCommand, InstallationViewModel.CloseCommand));
            Steps.Add(new FlowStep(typeof(ApplyingView), new List<InstallationState>() { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand));
            Steps.Add(new FlowStep(typeof(ResultView), new List<InstallationState>() { InstallationState.Applied, InstallationState.Failed }, InstallationViewModel.TryAgainCommand, InstallationViewModel.CloseCommand));
            // The crumbs' pairs 0–2, 3–3 and 4–5 span the six Steps indexes: the first three
            // steps, then options, then applying and result.
            List<BreadCrumbModel> breadCrumbsDefault = new List<BreadCrumbModel>() {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false,0,2, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Settings,false,3,3, 3),
                new BreadCrumbModel(Resources.BreadCrumb_Installation,true,4,5)
            };
            DescriptionToBreadCrumbs.Add(FlowDescription.None, breadCrumbsDefault);
        }
    }
}
