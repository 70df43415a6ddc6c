/*
 * Provides the shared navigation for installer flows. Subclasses fill a prefix of pages (Steps)
 * and a step list and breadcrumb list per FlowDescription. This class builds the active list by
 * appending the chosen description's steps to that prefix. Initialize or NavigateToDescription sets
 * CurrentSteps and CurrentBreadCrumbs, and every later move by description, by installation state
 * or by index works on that list. Initialize therefore has to run before NavigateToInstallState or
 * GetStepFromIndex. The breadcrumb queries map the current step's position in CurrentSteps onto
 * each crumb's inclusive phase range.
 */
namespace Dormerio
{
	using Dormerio.Contracts;
	using Dormerio.Enums;
	using Dormerio.Helper;
	using Dormerio.Models;
	using Dormerio.ViewModels;
	using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	public abstract class AbstractInstallationFlow : IInstallationFlow
	{
		/// <summary>
		/// Pages that come first in every active list, whichever description is selected.
		/// </summary>
		protected List<FlowStep> Steps
		{
			get;
		} = new();

		/// <summary>
		/// Stays None unless a subclass sets it. With no steps registered for None, Initialize shows
		/// only the Steps prefix.
		/// </summary>
		protected FlowDescription DefaultDescription { get; set; } = FlowDescription.None;

		/// <summary>
		/// Maps a flow description to a list of steps.
		/// </summary>
		protected Dictionary<FlowDescription, List<FlowStep>> DescriptionToSteps
		{
			get;
		} = new();

		/// <summary>
		/// Maps a flow description to a list of breadcrumbs.
		/// </summary>
		protected Dictionary<FlowDescription, List<BreadCrumbModel>> DescriptionToBreadCrumbs
		{
			get;
		} = new();

		/// <inheritdoc/>
		public List<BreadCrumbModel> CurrentBreadCrumbs { get; set; }

		/// <inheritdoc/>
		public FlowDescription CurrentDescription { get; set; }

		/// <summary>
		/// Gets the installation view model.
		/// </summary>
		protected InstallationViewModel InstallationViewModel => ServiceProvider.Current.GetService<InstallationViewModel>(ErrorAction.Exception);

		/// <summary>
		/// Gets the steps of the current flow.
		/// </summary>
		private List<FlowStep> CurrentSteps { get; set; }

		/// <inheritdoc/>
		public FlowStep Initialize()
		{
			this.CurrentDescription = this.DefaultDescription;
			this.InitializeBreadCrumbs(this.DefaultDescription);
			// Union keeps the Steps prefix first and drops any step that is equal to one already
			// listed. For Modify this gives 1 + 3 = 4 pages, and because no current step is
			// passed, the first page is returned.
			if (this.DescriptionToSteps.ContainsKey(this.DefaultDescription))
			{
				return this.NavigateToNewSteps(null, this.Steps.Union(this.DescriptionToSteps[this.DefaultDescription]).ToList());
			}
			else
			{
				return this.NavigateToNewSteps(null, this.Steps);
			}
		}

		/// <inheritdoc/>
		public FlowStep NavigateToDescription(FlowStep currentStep, FlowDescription? description)
		{
			ILoggingService iLoggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
			// A null description means "advance one page within the current list"; a value
			// switches to that description's list.
			if (description != null)
			{
				this.CurrentDescription = description.Value;
				this.InitializeBreadCrumbs(description.Value);
				if (this.DescriptionToSteps.ContainsKey(description.Value))
				{
					// If the current step also appears in the new list (for example the shared
					// first page at position 0), the page after it is returned. Otherwise the new
					// list's first page is returned. From ModifyView, switching to Repair yields
					// OptionsView.
					return this.NavigateToNewSteps(currentStep, this.Steps.Union(this.DescriptionToSteps[description.Value]).ToList());
				}
				else
				{
					iLoggingService.Log(LogLevel.Error, string.Format("Can't navigate to {0} since description has no steps.", description), "#L#", "NavigateToDescription");
					// CurrentDescription and CurrentBreadCrumbs have already been switched above,
					// but the displayed page stays the same.
					return currentStep;
				}
			}
			else
			{
				// IndexOf returns -1, not null, for a step that is not in the list, so index is
				// null only when CurrentSteps is null. With -1, Skip(0) yields the first page. On
				// the last page nothing remains and null is returned.
				int? index = this.CurrentSteps?.IndexOf(currentStep);
				if (index != null)
				{
					return this.CurrentSteps.Skip(index.Value + 1).FirstOrDefault();
				}
				else
				{
					return this.CurrentSteps?.FirstOrDefault();
				}
			}
		}

		/// <inheritdoc/>
		public FlowStep NavigateToInstallState(FlowStep currentStep, InstallationState state)
		{
			ILoggingService iLoggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
			// The flow moves only when the current page cannot show the state. The search starts
			// at the beginning of the list, so the earliest supporting page wins; for example,
			// Applied leads to the result page.
			if (currentStep == null || !currentStep.SupportedStates.Contains(state))
			{
				FlowStep next = this.CurrentSteps.FirstOrDefault(f => f.SupportedStates.Contains(state));
				if (next != null)
				{
					return next;
				}
				else
				{
					iLoggingService.Log(LogLevel.Error, string.Format("Can't navigate to {0} since no supporting page found.", state), "#L#", "NavigateToInstallState");
					return currentStep;
				}
			}

			return currentStep;
		}

		/// <inheritdoc/>
		public FlowStep GetStepFromIndex(int flowIndex)
		{
			// A negative index yields null. An index past the end makes the List indexer throw
			// ArgumentOutOfRangeException.
			if (flowIndex >= 0)
			{
				if (flowIndex == 0)
				{
					// Going back to position 0 restores the default description. CurrentSteps and
					// CurrentBreadCrumbs are not rebuilt here.
					this.CurrentDescription = this.DefaultDescription;
				}

				return this.CurrentSteps[flowIndex];
			}

			return null;
		}

		/// <inheritdoc/>
		public bool CanNavigateToBreadCrumb(FlowStep currentStep, BreadCrumbModel breadCrumb)
		{
			if (this.CurrentIndex(currentStep) != null && breadCrumb != null)
			{
				if (this.CurrentBreadCrumb(currentStep) == null)
				{
					// Breaks into an attached debugger when no breadcrumb range contains the
					// current position; execution then continues with the next check.
					Debugger.Break();
				}

				if (this.CurrentBreadCrumb(currentStep)?.DisableOtherBreadCrumbs == true)
				{
					// Deny navigiation of workflow is configured to do so.
					return false;
				}
				else if (breadCrumb.NavigationIndex != null)
				{
					// Only allow jumping backwards.
					int currentIndex = this.CurrentIndex(currentStep).Value;
					int navigateToIndex = breadCrumb.NavigationIndex.Value;
					// Only backward jumps are allowed. On ApplyingView (position 2), a crumb with
					// navigation index 1 is allowed, while one with index 2 or 3 is refused.
					return currentIndex > navigateToIndex;
				}
				else
				{
					// Deny navigation otherwise.
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		/// <inheritdoc/>
		public bool IsCurrentBreadCrumb(FlowStep currentStep, BreadCrumbModel breadCrumb)
		{
			if (this.CurrentIndex(currentStep) == null || breadCrumb == null)
			{
				return false;
			}

			int currentIndex = this.CurrentIndex(currentStep).Value;
			// Both range ends are inclusive, so a crumb with range 2 to 3 is current on positions
			// 2 and 3.
			return breadCrumb.PhaseStartIndex <= currentIndex && currentIndex <= breadCrumb.PhaseEndIndex;
		}

		/// <summary>
		/// Gets the current flow position.
		/// </summary>
		/// <param name="currentStep">The current step.</param>
		/// <returns>The current flow index.</returns>
		private int? CurrentIndex(FlowStep currentStep)
		{
			// Returns null for a null step, an unset list or a step outside the list, which makes
			// both breadcrumb queries return false.
			if (currentStep is null || this.CurrentSteps is null)
			{
				return null;
			}

			int currentIndex = this.CurrentSteps.IndexOf(currentStep);
			if (currentIndex < 0)
			{
				return null;
			}

			return currentIndex;
		}

		private BreadCrumbModel CurrentBreadCrumb(FlowStep currentStep)
		{
			// If crumb ranges overlap, the first matching crumb in list order is used.
			return this.CurrentBreadCrumbs?.FirstOrDefault(b => this.IsCurrentBreadCrumb(currentStep, b));
		}

		private void InitializeBreadCrumbs(FlowDescription description)
		{
			// An unregistered description gets an empty list, so no crumb is current and
			// CurrentBreadCrumb returns null.
			this.CurrentBreadCrumbs = this.DescriptionToBreadCrumbs.ContainsKey(description) ? this.DescriptionToBreadCrumbs[description] : new List<BreadCrumbModel>();
		}

		private FlowStep NavigateToNewSteps(FlowStep currentStep, List<FlowStep> flow)
		{
			// The active list is replaced before the lookup, so the position of currentStep is
			// taken in the new list.
			this.CurrentSteps = flow;
			int index = this.CurrentSteps.IndexOf(currentStep);
			if (index >= 0)
			{
				return this.CurrentSteps.Skip(index + 1).FirstOrDefault();
			}
			else
			{
				return this.CurrentSteps.FirstOrDefault();
			}
		}
	}
}
