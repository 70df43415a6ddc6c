/*
 * Defines the flow used when setup runs with the Layout action. It registers one Layout
 * description with an applying step and a result step, plus one breadcrumb, and makes Layout the
 * default.
 */
using System.Collections.Generic;
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Models;
using Dormerio.ViewModels;
using Dormerio.Views;

namespace Dormerio.UIFlows
{
    /// <summary>
    /// Layout mode installation flow
    /// </summary>
    public class LayoutFlow : AbstractInstallationFlow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LayoutFlow"/> class.
        /// </summary>
        public LayoutFlow()
        {
            // ApplyingView shows while the state is Applying, and ResultView on Applied or Failed.
            // The applying step takes RootViewModel's cancel command, resolved when the flow is
            // built; the result step uses the try-again and close commands.
            var applyingFlowSteps = new List<FlowStep>()
            {
                new FlowStep(
                    typeof(ApplyingView),
                    new List<InstallationState>()
                    {
                        InstallationState.Applying,
                    },
                    null,
                    ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
                new FlowStep(
                    typeof(ResultView),
                    new List<InstallationState>()
                    {
                        InstallationState.Applied,
                        InstallationState.Failed,
                    },
                    InstallationViewModel.TryAgainCommand,
                    InstallationViewModel.CloseCommand)
            };

            this.DescriptionToSteps.Add(FlowDescription.Layout, applyingFlowSteps);

            var layoutBreadCrumb = new List<BreadCrumbModel>
            {
                new BreadCrumbModel(Properties.Resources.BreadCrumb_Installation, true, 0, 1)
            };

            this.DescriptionToBreadCrumbs.Add(FlowDescription.Layout, layoutBreadCrumb);

            // The default points at the only description this flow registers.
            this.DefaultDescription = FlowDescription.Layout;
        }
    }
}
