using System;
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.UX;
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Models;

namespace Dormerio.ViewModels
{
    /// <summary>
    /// Provides the ModifyViewModel
    /// </summary>
    public class ModifyViewModel : PropertyNotifyBase
    {
        #region Fields        

        /// <summary>
        /// RootViewModel fields
        /// </summary>
        private readonly RootViewModel rootViewModel;

        private bool dataTransferEnabled;

        /// <summary>
        /// These commands are created lazily on first access and then cached, so bindings always
        /// receive the same command instance.
        /// </summary>
        private ICommand licenseSelectCommand;
        private ICommand licenseActivateCommand;
        private ICommand licenseViewerCommand;

        #endregion


        /// <summary>
        /// Initializes a new instance of the ModifyViewModel class.
        /// </summary>
        public ModifyViewModel()
        {
            // Resolved with ErrorAction.Exception, so construction fails instead of leaving
            // rootViewModel null; later code dereferences it without checks.
            this.rootViewModel = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
            // The root view model now holds a reference to this instance through the event, so
            // this page lives as long as the root unless the handler is removed.
            this.rootViewModel.PropertyChanged += ChangedRootViewModelEventHandler;

            // Run once here so the initial state is set even if InstallState never changes after
            // this page is created.
            this.Adjust();
        }

        #region Properties

        /// <summary>
        /// Gets an license name.
        /// </summary>
        public string LicenseName => "License detection not implemented by now.";

        /// <summary>
        /// Gets select command.
        /// </summary>
        public ICommand LicenseSelectCommand =>
            licenseSelectCommand ??
            (licenseSelectCommand = new RelayCommand((param) =>
            {
            }, (param) => LicenseCommandEnabled));

        /// <summary>
        /// Gets activate command.
        /// </summary>
        public ICommand LicenseActivateCommand =>
            licenseActivateCommand ??
            (licenseActivateCommand = new RelayCommand((param) =>
            {
            }, (param) => LicenseCommandEnabled));

        /// <summary>
        /// Gets viewer command.
        /// </summary>
        public ICommand LicenseViewerCommand =>
            licenseViewerCommand ??
            (licenseViewerCommand = new RelayCommand((param) =>
            {
            }, (param) => LicenseCommandEnabled));

        /// <summary>
        /// Gets a value indicating whether license command is enabled.
        /// </summary>
        public bool LicenseCommandEnabled => false;

        /// <summary>
        /// Gets a value indicating whether workgroup net id control is enabled.
        /// </summary>
        public bool WorkgroupNetIdEnabled => false;

        /// <summary>
        /// Gets a value indicating whether workgroup control is enabled.
        /// </summary>
        public bool WorkgroupEnabled => false;

        /// <summary>
        /// Gets or sets a value indicating whether data transfer control is enabled.
        /// </summary>
        public bool DataTransferEnabled
        {
            get => dataTransferEnabled;
            set
            {
                // Raising PropertyChanged only on an actual change keeps repeated Adjust calls
                // from causing redundant binding refreshes.
                if (dataTransferEnabled != value)
                {
                    dataTransferEnabled = value;
                    OnPropertyChanged(nameof(DataTransferEnabled));
                }
            }
        }

        #endregion
        #region private methods

        /// <summary>
        /// Detected state RootViewModel property changed callback
        /// </summary>
        /// <param name="sender">An event sender</param>
        /// <param name="e">An event arguments</param>
        private void ChangedRootViewModelEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // Only InstallState changes from this root trigger a refresh. Adjust reads
            // DetectState, so a DetectState change alone does not update the page.
            if (sender == this.rootViewModel && e.PropertyName == nameof(RootViewModel.InstallState))
            {
                this.Adjust();
            }
        }

        /// <summary>
        /// Adjusts page controls according to bundle data
        /// </summary>
        private void Adjust()
        {
            // True only when the bundle was detected as absent. The null-conditional makes a null
            // root yield false, which disables the control.
            bool tenableState = this.rootViewModel?.DetectState == DetectionState.Absent;

            // Goes through the setter so bound controls are notified.
            this.DataTransferEnabled = tenableState;
        }


        #endregion

    }
}
