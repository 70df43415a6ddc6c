/*
 * Describes the flow for collecting settings before installation. It starts with a shared
 * UpgradeView page whose continue command comes from CommandViewModel, and under SettingsSetup
 * adds an EulaView and an OptionsView whose continue command stores the settings.
 * DefaultDescription is not set, so Initialize shows only UpgradeView until SettingsSetup is
 * navigated to.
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
	/// This flow will be used setting values before installing to.
	/// </summary>
	public class SettingsSetupFlow : AbstractInstallationFlow
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public SettingsSetupFlow()
		{
			var cvm = ServiceProvider.Current.GetService<CommandViewModel>(ErrorAction.Exception);

			this.Steps.Add(new FlowStep(typeof(UpgradeView), new List<InstallationState> { InstallationState.Waiting }, cvm.UpgradeViewContinue, this.InstallationViewModel.CloseCommand));

			// Define the flow for setting up the settings.
			var options = new List<FlowStep>
			{
				new FlowStep(typeof(EulaView), new List<InstallationState> { InstallationState.Waiting }, null, this.InstallationViewModel.CloseCommand),
				new FlowStep(typeof(OptionsView), new List<InstallationState> { InstallationState.Waiting }, cvm.StoreSettingsCommand, this.InstallationViewModel.CloseCommand),
			};
			this.DescriptionToSteps.Add(FlowDescription.SettingsSetup, options);
			// In the combined list, position 0 is UpgradeView, 1 is EulaView and 2 is OptionsView;
			// the crumb numbers refer to these positions.
			var breadCrumbs = new List<BreadCrumbModel>
			{
				new BreadCrumbModel(Resources.BreadCrumb_Home, false, 0, 1, 0),
				new BreadCrumbModel(Resources.BreadCrumb_Settings, false, 2, 2, 2),
			};
			this.DescriptionToBreadCrumbs.Add(FlowDescription.SettingsSetup, breadCrumbs);
		}
	}
}
