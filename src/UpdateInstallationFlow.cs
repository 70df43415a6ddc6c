/*
 * Builds the three-step update wizard: an update view, the applying view and the result view, with
 * one breadcrumb set under FlowDescription.None.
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
    public class UpdateInstallationFlow : AbstractInstallationFlow
    {
        /// <summary>
        /// Looked up from the service provider on each access; the constructor uses it for the
        /// update step's install command.
        /// </summary>
        protected VersionViewModel VersionViewModel => ServiceProvider.Current.GetService<VersionViewModel>(ErrorAction.Exception);
        public UpdateInstallationFlow()
        {
            Steps.Add(new FlowStep(typeof(UpdateView), new List<InstallationState>() { InstallationState.Waiting }, VersionViewModel.InstallCommand, InstallationViewModel.CloseCommand));
            Steps.Add(new FlowStep(typeof(ApplyingView), new List<InstallationState>() { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand));
            Steps.Add(new FlowStep(typeof(ResultView), new List<InstallationState>() { InstallationState.Applied, InstallationState.Failed }, InstallationViewModel.TryAgainCommand, InstallationViewModel.CloseCommand));
            // Pairs 0–0 and 1–2 cover Steps indexes 0 to 2, so the update view falls under Home
            // and applying plus result under Installation.
            List<BreadCrumbModel> breadCrumbsUpdate = new List<BreadCrumbModel>() {
                new BreadCrumbModel(Resources.BreadCrumb_Home,false,0,0, 0),
                new BreadCrumbModel(Resources.BreadCrumb_Installation,true,1,2)
            };
            DescriptionToBreadCrumbs.Add(FlowDescription.None, breadCrumbsUpdate);
        }
    }
}
