/*
 * Provides the flow used while older superseded packages are present. A single
 * RepairMsiVersionView page carries a button that calls RepairOrUninstall with a FlowDescription.
 * Repair and Uninstall each add an applying page and a result page, with a Home crumb and an
 * Installation crumb spanning positions 1 to 2. Repair plans removal of the superseded packages
 * together with a modify, while Uninstall runs the uninstall command; both then pass the chosen
 * description to the root view model's StepFlow. DefaultDescription is never set, so it stays None
 * and Initialize shows only the first page.
 */
namespace Dormerio
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows.Input;
	using Dormerio.Contracts;
	using Dormerio.Enums;
	using Dormerio.Helper;
	using Dormerio.Models;
	using Dormerio.Properties;
	using Dormerio.ViewModels;
	using Dormerio.Views;

	using Microsoft.Tools.WindowsInstallerXml.UX;



	/// <summary>
	/// This flow will be used for repairing and uninstalling MSI Version.
	/// </summary>
	public class RepairMsiVersionFlow : AbstractInstallationFlow
	{

		/// <summary>
		/// Created lazily by ButtonCommand. The constructor reads ButtonCommand, so the command
		/// exists once construction finishes.
		/// </summary>
		private ICommand installCommand;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public RepairMsiVersionFlow()
		{
			// Define the initial flow. That will be used for all flows.
			// The initial flow always starts with the first step.
			this.Steps.Add(new FlowStep(typeof(RepairMsiVersionView), new List<InstallationState> { InstallationState.Waiting }, this.ButtonCommand, this.InstallationViewModel.CloseCommand));

			// Define the flow for repairing.
			this.DescriptionToSteps[FlowDescription.Repair] = new()
			{
				new FlowStep(typeof(ApplyingView), new List<InstallationState> { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
				new FlowStep(typeof(ResultView), new List<InstallationState> { InstallationState.Applied, InstallationState.Failed }, this.InstallationViewModel.TryAgainCommand, this.InstallationViewModel.CloseCommand),
			};

			// Bread Crumbs Settings
			this.DescriptionToBreadCrumbs[FlowDescription.Repair] = new()
			{
				new BreadCrumbModel(Resources.BreadCrumb_Home, false, 0, 0, 0),
				new BreadCrumbModel(Resources.BreadCrumb_Installation, true, 1, 2),
			};

			// Define the flow for uninstalling.
			this.DescriptionToSteps[FlowDescription.Uninstall] = new()
			{
				new FlowStep(typeof(ApplyingView), new List<InstallationState> { InstallationState.Applying }, null, ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception).CancelCommand),
				new FlowStep(typeof(UninstallResultView), new List<InstallationState> { InstallationState.Applied, InstallationState.Failed }, this.InstallationViewModel.CloseCommand, this.InstallationViewModel.CloseCommand),
			};

			// Bread Crumbs Settings
			this.DescriptionToBreadCrumbs[FlowDescription.Uninstall] = new()
			{
				new BreadCrumbModel(Resources.BreadCrumb_Home, false, 0, 0, 0),
				new BreadCrumbModel(Resources.BreadCrumb_Installation, true, 1, 2),
			};
		}

		/// <summary>
		/// The parameter must be a boxed FlowDescription equal to Repair or Uninstall. Null or any
		/// other value becomes None and ends in ArgumentException.
		/// </summary>
		public void RepairOrUninstall(object param)
		{
			var flow = param is FlowDescription ? (FlowDescription)param : FlowDescription.None;

			// This check runs before the parameter is validated, so when RepairSuperseded is false
			// an InvalidOperationException is raised even for an invalid parameter.
			if (!ServiceProvider.RootViewModel.RepairSuperseded)
			{
				throw new InvalidOperationException("RepairMsiVersionFlow can only be used if RepairSuperseded is true.");
			}
			if (flow == FlowDescription.Repair)
			{
				// "Repair" plans the removal of the superseded packages and modifies the installation.
				var model = ServiceProvider.DetectionModel;

				InstallationViewModel installationViewModel = ServiceProvider.InstallationViewModel;
				IInstaller installer = ServiceProvider.Current.GetService<IInstaller>(ErrorAction.Exception);
				MultiPassModel.DetectInstalledOptionsAndStoreInEngineVariable(); // this is needed to repair installed options
				// ToList copies the superseded entries into a new list before handing them to
				// PlanNativeRemove.
				var msiAction = new PlanNativeRemove(model.DataRef.Superseded.ToList());
				installationViewModel.PlanNativeAndModify(msiAction);
			}
			else if (flow == FlowDescription.Uninstall)
			{
				// The same boxed description is passed on as the command parameter.
				InstallationViewModel.UninstallCommand.Execute(param);
			}
			else
			{
				throw new ArgumentException("Invalid parameter for RepairOrUninstall. Expected FlowDescription.Repair or FlowDescription.Uninstall.", nameof(param));
			}

			// Reached only for Repair or Uninstall, because every other value throws above.
			ServiceProvider.RootViewModel.StepFlow(flow);
		}

		public ICommand ButtonCommand
		{
			get
			{
				// The command is built on the first read and reused afterwards. Its can-execute
				// check always returns true, so the button is never disabled by the command.
				return this.installCommand ??= new RelayCommand(param => this.RepairOrUninstall(param), param => true);
			}
		}
	}
}
