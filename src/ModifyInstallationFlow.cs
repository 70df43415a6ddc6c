/*
 * Builds the page sequences and breadcrumb trails for the maintenance flows (modify, repair,
 * uninstall and resume) on top of the navigation logic in AbstractInstallationFlow. The
 * constructor puts one ModifyView page into the shared Steps list. It then registers, for each
 * FlowDescription, an options page, an applying page and a result page, plus three breadcrumbs.
 * The base class appends the chosen description's pages after the shared page, so positions run 0
 * = ModifyView, 1 = OptionsView, 2 = ApplyingView and 3 = the result page. The description passed
 * in becomes the default that Initialize starts with.
 */
namespace Dormerio
{
	using Dormerio.Contracts;
	using Dormerio.Enums;
	using Dormerio.Helper;
	using Dormerio.Models;
	using Dormerio.Properties;
	using Dormerio.ViewModels;
	using Dormerio.Views;
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// This flow will be used for modifying.
	/// </summary>
	public class ModifyInstallationFlow : AbstractInstallationFlow
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public ModifyInstallationFlow()
			: this(FlowDescription.Modify)
		{
		}

		/// <summary>
		/// Constructor taking a default description.
		/// </summary>
		/// <param name="defaultDescription">The default description.</param>
		public ModifyInstallationFlow(FlowDescription defaultDescription)
		{
			// Define the initial flow. That will be used for all flows.
			// The initial flow always starts with the first step.
			this.Steps.Add(new FlowStep(typeof(ModifyView), new List<InstallationState> { InstallationState.Waiting }, null, this.InstallationViewModel.CloseCommand));

			// Define the flow for modifying.
			var options = new List<FlowStep>
			{
				new FlowStep(typeof(OptionsView), new List<InstallationState> { InstallationState.Waiting }, this.InstallationViewModel.ModifyCommand, this.InstallationViewModel.CloseCommand),
				new FlowStep(typeof(ApplyingView), new List<InstallationState> { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
				new FlowStep(typeof(ResultView), new List<InstallationState> { InstallationState.Applied, InstallationState.Failed }, this.InstallationViewModel.TryAgainCommand, this.InstallationViewModel.CloseCommand),
			};
			// Dictionary.Add throws on a repeated key, so each description can be registered only
			// once; options is then reassigned to a fresh list, so the registered list is never
			// shared with the next flow.
			this.DescriptionToSteps.Add(FlowDescription.Modify, options);
			// The numbers given to each breadcrumb are compared by the base class against
			// positions in the combined list (0 to 3). The last crumb, given 2 and 3, therefore
			// spans both the applying page and the result page.
			var breadCrumbs = new List<BreadCrumbModel>
			{
				new BreadCrumbModel(Resources.BreadCrumb_Home, false, 0, 0, 0),
				new BreadCrumbModel(Resources.BreadCrumb_Settings, false, 1, 1, 1),
				new BreadCrumbModel(Resources.BreadCrumb_Modifying, true, 2, 3),
			};
			this.DescriptionToBreadCrumbs.Add(FlowDescription.Modify, breadCrumbs);

			// Define the flow for repairing.
			options = new List<FlowStep>
			{
				new FlowStep(typeof(OptionsView), new List<InstallationState> { InstallationState.Waiting }, this.InstallationViewModel.RepairCommand, this.InstallationViewModel.CloseCommand),
				new FlowStep(typeof(ApplyingView), new List<InstallationState> { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
				new FlowStep(typeof(ResultView), new List<InstallationState> { InstallationState.Applied, InstallationState.Failed }, this.InstallationViewModel.TryAgainCommand, this.InstallationViewModel.CloseCommand),
			};
			// Repair uses the same three pages as modify. Only the OptionsView continue command
			// (RepairCommand) and the label of the last breadcrumb differ.
			this.DescriptionToSteps.Add(FlowDescription.Repair, options);
			breadCrumbs = new List<BreadCrumbModel>
			{
				new BreadCrumbModel(Resources.BreadCrumb_Home, false, 0, 0, 0),
				new BreadCrumbModel(Resources.BreadCrumb_Settings, false, 1, 1, 1),
				new BreadCrumbModel(Resources.BreadCrumb_Repairing, true, 2, 3),
			};
			this.DescriptionToBreadCrumbs.Add(FlowDescription.Repair, breadCrumbs);

			// Define the flow for uninstalling.
			options = new List<FlowStep>
			{
				new FlowStep(typeof(OptionsView), new List<InstallationState> { InstallationState.Waiting }, this.InstallationViewModel.UninstallCommand, this.InstallationViewModel.CloseCommand),
				new FlowStep(typeof(ApplyingView), new List<InstallationState> { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
				new FlowStep(typeof(UninstallResultView), new List<InstallationState> { InstallationState.Applied, InstallationState.Failed }, this.InstallationViewModel.CloseCommand, this.InstallationViewModel.CloseCommand),
			};
			// Uninstall ends on UninstallResultView with CloseCommand for both buttons, so unlike
			// the other flows its result page offers no try-again action.
			this.DescriptionToSteps.Add(FlowDescription.Uninstall, options);
			breadCrumbs = new List<BreadCrumbModel>
			{
				new BreadCrumbModel(Resources.BreadCrumb_Home, false, 0, 0, 0),
				new BreadCrumbModel(Resources.BreadCrumb_Settings, false, 1, 1, 1),
				new BreadCrumbModel(Resources.BreadCrumb_Uninstalling, true, 2, 3),
			};
			this.DescriptionToBreadCrumbs.Add(FlowDescription.Uninstall, breadCrumbs);

			// We're resuming a modify flow after a restart.
			options = new List<FlowStep>
			{
				new FlowStep(typeof(OptionsView), new List<InstallationState> { InstallationState.Waiting }, this.InstallationViewModel.ModifyCommand, this.InstallationViewModel.CloseCommand),
				new FlowStep(typeof(ApplyingView), new List<InstallationState> { InstallationState.Applying, InstallationState.Waiting}, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
				new FlowStep(typeof(ResultView), new List<InstallationState> { InstallationState.Applied, InstallationState.Failed }, this.InstallationViewModel.TryAgainCommand, this.InstallationViewModel.CloseCommand),
			};
			// ApplyingView also lists Waiting here. A resumed session already showing the applying
			// page therefore stays there when the state reports Waiting. Without it,
			// NavigateToInstallState would jump to the first Waiting page, ModifyView at position
			// 0.
			this.DescriptionToSteps.Add(FlowDescription.Resume, options);
			// Resume reuses the Repairing label for its last breadcrumb, with the same 2 to 3
			// range as the other flows.
			breadCrumbs = new List<BreadCrumbModel>
			{
				new BreadCrumbModel(Resources.BreadCrumb_Home, false, 0, 0, 0),
				new BreadCrumbModel(Resources.BreadCrumb_Settings, false, 1, 1, 1),
				new BreadCrumbModel(Resources.BreadCrumb_Repairing, true, 2, 3),
			};
			this.DescriptionToBreadCrumbs.Add(FlowDescription.Resume, breadCrumbs);
			// Initialize reads this value. A description with no registered steps would leave only
			// the ModifyView page in the active list.
			this.DefaultDescription = defaultDescription;
		}
	}
}
