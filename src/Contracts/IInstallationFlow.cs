/*
 * Navigation contract for setup flow steps: it starts the flow, moves to a description, index or
 * install state, and tells which breadcrumbs are current or reachable from a step.
 */
namespace Dormerio.Contracts
{
   using System.Collections.Generic;
   using Dormerio.Enums;
   using Dormerio.Models;

   public interface IInstallationFlow
   {
      List<BreadCrumbModel> CurrentBreadCrumbs { get; }

      FlowDescription CurrentDescription { get; }

      FlowStep Initialize();

      FlowStep NavigateToDescription(FlowStep currentStep, FlowDescription? description);

      FlowStep GetStepFromIndex(int flowIndex);

      bool CanNavigateToBreadCrumb(FlowStep currentStep, BreadCrumbModel breadCrumb);

      bool IsCurrentBreadCrumb(FlowStep currentStep, BreadCrumbModel breadCrumb);

      FlowStep NavigateToInstallState(FlowStep currentStep, InstallationState state);
   }
}
