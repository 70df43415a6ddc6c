using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Models;
using Dormerio.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace Dormerio
{
    /// <summary>
    /// Abstract class describing a flow of steps for the wizard pages
    /// </summary>
    public abstract class AbstractInstallationFlow : IInstallationFlow
    {
        /// <summary>
        /// Gets or sets the bread crumbs to show during the flow
        /// </summary>
        public List<BreadCrumbModel> CurrentBreadCrumbs { get; set; }

        /// <summary>
        /// Gets or sets the description according to the current step
        /// </summary>
        public FlowDescription CurrentDescription { get; set; }

        /// <summary>
        /// The installation view model for commands
        /// </summary>
        protected InstallationViewModel InstallationViewModel => ServiceProvider.Current.GetService<InstallationViewModel>(ErrorAction.Exception);

        /// <summary>
        /// Gets the steps to occur in this flow.
        /// </summary>
        protected List<FlowStep> Steps { get; } = new List<FlowStep>();

        /// <summary>
        /// Gets or sets the default description to use for the flow
        /// </summary>
        protected FlowDescription DefaultDescription { get; set; } = FlowDescription.None;

        /// <summary>
        /// Gets a dictionary containing the description to the relevant steps
        /// </summary>
        protected Dictionary<FlowDescription, List<FlowStep>> DescriptionToSteps { get; } = new Dictionary<FlowDescription, List<FlowStep>>();

        /// <summary>
        /// Gets a dictionary containing the description to the relevant new bread crumbs
        /// </summary>
        protected Dictionary<FlowDescription, List<BreadCrumbModel>> DescriptionToBreadCrumbs { get; } = new Dictionary<FlowDescription, List<BreadCrumbModel>>();

        /// <summary>
        /// Gets or sets the current steps cached
        /// </summary>
        private List<FlowStep> CurrentSteps { get; set; }

        /// <summary>
        /// Gets the current index according to current step
        /// </summary>
        /// <param name="currentStep">The current step to evaluate</param>
        /// <returns>The current index of the step in steps list</returns>
        private int? CurrentIndex(FlowStep currentStep)
        {
            // Yields null before the step is located, so callers that pattern-match on int treat
            // an unknown step or an uninitialized flow as "no position".
            if (currentStep is null || this.CurrentSteps is null)
            {
                return null;
            }

            int index = this.CurrentSteps.IndexOf(currentStep);

            if (index < 0)
            {
                return null;
            }

            return index;
        }

        /// <summary>
        /// Gets the current bread crumb according to the current step
        /// </summary>
        /// <param name="currentStep">The current step in the flow</param>
        /// <returns>The current bread crumb or null if none matches</returns>
        private BreadCrumbModel CurentBreadCrumb(FlowStep currentStep) => this.CurrentBreadCrumbs?.FirstOrDefault(b => this.IsCurrentBreadCrumb(currentStep, b));

        /// <summary>
        /// Initalizes the flow (and is called when the main window is ready to show)
        /// </summary>
        /// <returns>Returns the first step of the flow</returns>
        public FlowStep Initalize()
        {
            // The description is reset before the crumbs and steps are rebuilt, so a second call
            // always starts again from the default flow.
            this.CurrentDescription = this.DefaultDescription;
            this.InitalizeBreadCrumbs(this.DefaultDescription);

            // Return the first step according to default description.
            if (DescriptionToSteps.ContainsKey(this.DefaultDescription))
            {
                // The shared steps come first and the description's steps are appended; Union also
                // drops any step that is already in the shared list, compared by the equality
                // FlowStep defines.
                return this.NavigateToNewSteps(null, this.Steps.Union(DescriptionToSteps[this.DefaultDescription]).ToList());
            }
            else
            {
                // With no description-specific steps, only the shared steps form the flow.
                return this.NavigateToNewSteps(null, this.Steps);
            }
        }

        /// <summary>
        /// Navigates to the next step description according to current step
        /// </summary>
        /// <param name="currentStep">The current step to base the navigation on</param>
        /// <param name="description">The description to navigate to</param>
        /// <returns>Returns the next step</returns>
        public FlowStep NavigateToDescription(FlowStep currentStep, FlowDescription? description)
        {
            var logService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);

            // A value means "switch flow"; null means "advance one step within the current flow".
            if (description.HasValue)
            {
                this.CurrentDescription = description.Value;

                // If we have new description so we need also new bread crumbs
                this.InitalizeBreadCrumbs(description.Value);

                // Navigate to a new step according a new description
                if (DescriptionToSteps.ContainsKey(description.Value))
                {
                    // The current step is looked up in the new list, so navigation continues right
                    // after it when it is also in the new flow, and otherwise restarts at the
                    // first step.
                    return this.NavigateToNewSteps(currentStep, this.Steps.Union(DescriptionToSteps[description.Value]).ToList());
                }
                else
                {
                    // The description and crumbs have already been switched at this point, while
                    // CurrentSteps keeps the old list.
                    logService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, string.Format("Can't navigate to {0} since description has no steps.", description), "#L#");

                    return currentStep;
                }
            }
            else
            {
                // Get the next step in the current flow
                var index = this.CurrentSteps?.IndexOf(currentStep);
                // IndexOf gives -1 for an unknown step, and that still has a value, so Skip(0)
                // returns the first step; on the last step this returns null.
                if (index.HasValue)
                {
                    return this.CurrentSteps.Skip(index.Value + 1).FirstOrDefault();
                }
                else
                {
                    // This branch is reached only when CurrentSteps is null, so the result is
                    // always null.
                    if(this.CurrentSteps != null)
                    {
                        return this.CurrentSteps.FirstOrDefault();
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Navigates to the next installation page according to the install state given
        /// </summary>
        /// <param name="currentStep">The current step to base the navigation on</param>
        /// <param name="state">The installation state to navigate to</param>
        /// <returns>The next step where all installations are supported</returns>
        public FlowStep NavigateToInstallState(FlowStep currentStep, InstallationState state)
        {
            var logService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);

            // Navigate to the first step is supporting this installation state
            if (currentStep is null || !currentStep.SupportedStates.Contains(state))
            {
                // This needs Initalize to have run first; a null CurrentSteps throws here.
                var nextStep = this.CurrentSteps.FirstOrDefault(f => f.SupportedStates.Contains(state));

                if (nextStep != null)
                {
                    return nextStep;
                }
                else
                {
                    logService.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, string.Format("Can't navigate to {0} since no supporting page found.", state), "#L#");

                    return currentStep;
                }
            }

            // The current page already supports the state, so the wizard stays where it is.
            return currentStep;
        }

        /// <summary>
        /// Get a flow step by flow index
        /// </summary>
        /// <param name="flowIndex">The index of step in the flow</param>
        /// <returns>A step object</returns>
        public FlowStep GetStepFromIndex(int flowIndex)
        {
            if(flowIndex >= 0)
            {
                // Index 0 is treated as going back to the start, so the flow description drops
                // back to the default; CurrentSteps itself is not rebuilt.
                if(flowIndex == 0)
                {
                    this.CurrentDescription = this.DefaultDescription;
                }

                // An index past the end throws ArgumentOutOfRangeException.
                return this.CurrentSteps[flowIndex];
            }

            return null;
        }

        /// <summary>
        /// Checks if it's possible to navigate to the given bread crumb
        /// </summary>
        /// <param name="currentStep">The current step to base the check</param>
        /// <param name="breadCrumb">The bread crumb to navigate to</param>
        /// <returns>Returns true if the navigation is possible</returns>
        public bool CanNavigateToBreadCrump(FlowStep currentStep, BreadCrumbModel breadCrumb)
        {
            if (this.CurrentIndex(currentStep) is int currentIndex && breadCrumb != null)
            {
                // This assumes a crumb covers the current index; if none does, CurentBreadCrumb
                // returns null and this dereference throws.
                if (this.CurentBreadCrumb(currentStep).DisableOtherBreadCrumbs)
                {
                    return false;
                }
                else if (breadCrumb.NavigationIndex is int navigationIndex)
                {
                    // Only earlier crumbs can be navigated to. For example, at index 2 a crumb
                    // with NavigationIndex 0 is allowed, but one with NavigationIndex 2 is not.
                    return currentIndex > navigationIndex;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if a given bread crumb is the current one
        /// </summary>
        /// <param name="currentStep">The current step to base the check</param>
        /// <param name="breadCrumb">The bread crumb to check</param>
        /// <returns>Returns tru if it's the current one otherwise false</returns>
        public bool IsCurrentBreadCrumb(FlowStep currentStep, BreadCrumbModel breadCrumb)
        {
            if (this.CurrentIndex(currentStep) is int currentIndex && breadCrumb != null)
            {
                // Both ends of the range are inclusive: a crumb spanning 0 to 1 is current on
                // steps 0 and 1.
                return breadCrumb.PhaseStartIndex <= currentIndex && (currentIndex <= breadCrumb.PhaseEndIndex);
            }

            return false;
        }

        #region private methods

        /// <summary>
        /// Initalizes the current bread crumbs
        /// </summary>
        /// <param name="description">The description used to get the corresponding bread crumbs</param>
        private void InitalizeBreadCrumbs(FlowDescription description)
        {
            // An unknown description gets an empty crumb list, never null, so callers can iterate
            // it.
            this.CurrentBreadCrumbs = this.DescriptionToBreadCrumbs.ContainsKey(description) ? this.DescriptionToBreadCrumbs[description] : new List<BreadCrumbModel>();
        }

        /// <summary>
        /// Navigates to the next step according to the new flow
        /// </summary>
        /// <param name="currentStep">The current step in the old flow</param>
        /// <param name="flow">The new steps flow to navigate</param>
        /// <returns>Return the new step according to a new flow and current step</returns>
        private FlowStep NavigateToNewSteps(FlowStep currentStep, List<FlowStep> flow)
        {
            this.CurrentSteps = flow;

            // A null currentStep gives -1, so the flow starts at its first step.
            var index = this.CurrentSteps.IndexOf(currentStep);
            if (index >= 0)
            {
                return this.CurrentSteps.Skip(index + 1).FirstOrDefault();
            }
            else
            {
                return this.CurrentSteps.FirstOrDefault();
            }
        }

        #endregion private methods
    }
}
