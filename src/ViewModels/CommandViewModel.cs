/*
 * Exposes two WPF commands that drive the setup flow and save the user's choices to a text file.
 * Each command is created on first access and cached in a field. The continue command moves the
 * root view model's current step to the flow step given by the command parameter, or to the
 * settings-setup step when settings setup is active, and then rebuilds the breadcrumbs. The store
 * command collects lines from the upgrade option and from the path, localization and feature view
 * models reached through ServiceProvider, then writes them to a file the user picks in a save
 * dialog.
 */
namespace Dormerio.ViewModels
{
    using Dormerio.Contracts;
    using Dormerio.Enums;
    using Microsoft.Tools.WindowsInstallerXml.UX;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// A command definition.
    /// </summary>
    public class CommandViewModel
    {
        private ICommand upgradeViewNextCommand;
        private ICommand storeSettingsCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandViewModel" /> class.
        /// </summary>
        public CommandViewModel()
        {
            this.upgradeViewNextCommand = null;
        }

        /// <summary>
        /// Gets upgrade view continue command.
        /// </summary>
        public ICommand UpgradeViewContinue
        {
            get
            {
                // The command parameter is cast to FlowDescription when the command executes, so
                // the binding must supply a FlowDescription value. The command can always execute.
                return this.upgradeViewNextCommand ?? (this.upgradeViewNextCommand = new RelayCommand(param => this.UpgradeViewNextExecute((FlowDescription)param), param => true));
            }
        }

        /// <summary>
        /// Gets the store setting command.
        /// </summary>
        public ICommand StoreSettingsCommand
        {
            get
            {
                return this.storeSettingsCommand ?? (this.storeSettingsCommand = new RelayCommand(param => this.StoreSettingsExecute(param), param => true));
            }
        }

        private void UpgradeViewNextExecute(FlowDescription param)
        {
            RootViewModel rootViewModel = ServiceProvider.RootViewModel;

            // When SettingsSetup is set, the parameter is ignored and navigation goes straight to
            // the settings-setup step without any prompt.
            if (!rootViewModel.SettingsSetup)
            {
                // The result defaults to Yes, so navigation goes ahead unless the check dialog is
                // shown and answered otherwise.
                MessageBoxResult result = MessageBoxResult.Yes;
                // navigating to upgrade -> give a shout about possible side effects
                if (param == FlowDescription.Upgrade && ServiceProvider.PreviousDormerioViewModel.FromWibu)
                {
                    IDialogService dialogService = ServiceProvider.Current.GetService<IDialogService>(ErrorAction.Exception);
                    result = dialogService.ShowCheckYesNoDialog(Dormerio.Properties.Resources.ShoutText, Dormerio.Properties.Resources.ShoutCaption, Dormerio.Properties.Resources.ShoutCheck, false);
                }

                // Any answer other than Yes leaves the current step and the breadcrumbs unchanged.
                if (result == MessageBoxResult.Yes)
                {
                    // The current step is set first, then breadcrumbs are generated for the target
                    // description and their state updated; the settings-setup branch keeps the
                    // same order.
                    rootViewModel.CurrentStep = rootViewModel.Flow.NavigateToDescription(rootViewModel.CurrentStep, param);
                    rootViewModel.GenerateBreadCrumbs(param);
                    rootViewModel.UpdateBreadCrumbCurrentState();
                }
            }
            else
            {
                rootViewModel.CurrentStep = rootViewModel.Flow.NavigateToDescription(rootViewModel.CurrentStep, FlowDescription.SettingsSetup);
                rootViewModel.GenerateBreadCrumbs(FlowDescription.SettingsSetup);
                rootViewModel.UpdateBreadCrumbCurrentState();
            }
        }

        private void StoreSettingsExecute(object param)
        {
            RootViewModel rootViewModel = ServiceProvider.RootViewModel;

            List<string> settings = new List<string>();

            // Any value other than Upgrade or DataCopy, including values not listed here, is
            // written as "Upgrade=New".
            switch (rootViewModel.UpgradeViewRadio)
            {
                case UpgradeOption.Upgrade:
                    settings.Add("Upgrade=" + "Upgrade");
                    break;
                case UpgradeOption.DataCopy:
                    settings.Add("Upgrade=" + "DataCopy");
                    break;
                default:
                    settings.Add("Upgrade=" + "New");
                    break;
            }

            List<string> paths = ServiceProvider.PathViewModel.GetPathsForSettings();
            List<string> feature = ServiceProvider.FeatureViewModel.GetSelectedOptionsTag();

            // demos are treated separately
            List<string> addFeature = new List<string>(1);
            // Only the first demo entry's selection counts. The Count check keeps an empty Demos
            // list from being indexed, and in that case no demo line is added.
            if (ServiceProvider.FeatureViewModel.Demos.Count > 0 && ServiceProvider.FeatureViewModel.Demos[0].Selection)
            {
                addFeature.Add("Feature.Demos");
            }

            List<string> languageCountry = ServiceProvider.LocalizationViewModel.GetLanguageCountryForSettings();
            // Lines are written in this order: upgrade option, paths, language/country, selected
            // features, then the demos feature.
            string[] settingsArray = settings.Concat(paths).Concat(languageCountry).Concat(feature).Concat(addFeature).ToArray();

            // The dialog proposes Settings.txt in the user's personal folder and asks before
            // overwriting an existing file.
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "Settings",
                OverwritePrompt = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Filter = "Settings files (*.txt)|*.txt|All files (*.*)|*.*",
                FilterIndex = 1, //index to the selected InitialFilter.
                DefaultExt = "txt"
            };
            // ShowDialog returns a nullable bool, so both false and null count as cancel and
            // nothing is written.
            if (dialog.ShowDialog() == true)
            {
                string path = dialog.FileName;
                try
                {
                    // The file is created or overwritten, with one array entry per line.
                    File.WriteAllLines(path, settingsArray);
                }
                catch (Exception ex)
                {
                    InstallationViewModel install = ServiceProvider.InstallationViewModel;
                    // The full exception text is shown under the installation headline, and the
                    // error is not rethrown, so the command simply returns.
                    System.Windows.MessageBox.Show(ex.ToString(), install.Headline, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
