using System;
using System.ComponentModel;
using Microsoft.Tools.WindowsInstallerXml.UX;
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Models;

namespace Dormerio.ViewModels
{
    /// <summary>
    /// Provides the MiscViewModel 
    /// </summary>
    public class MiscViewModel : PropertyNotifyBase
    {

        #region Fields
        /// <summary>
        /// Miscelaneous controls enabled fields
        /// </summary>
        private bool miscEnabled;
        /// <summary>
        /// PlanModel field
        /// </summary>
        private PlanModel planModel;

        /// <summary>
        /// RootViewModel fields
        /// </summary>
        private readonly RootViewModel rootViewModel;

        #endregion


        /// <summary>
        /// Initializes a new instance of the MiscViewModel class.
        /// </summary>
        public MiscViewModel()
        {

            // Throws if it is not registered, so rootViewModel is never null after construction.
            this.rootViewModel = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
            // The event keeps this page alive for as long as the root view model lives.
            this.rootViewModel.PropertyChanged += ChangedRootViewModelEventHandler;

            var dormerioServices = ServiceProvider.Current.GetService<DormerioServices>(ErrorAction.Exception);

            planModel = new PlanModel();
            // Copied once at construction; later configuration changes are not reflected in
            // planModel.
            planModel.IanIncludeSetupSchedTasks = dormerioServices.Configuration.IncludeSetupSchedTasks;
            
            // Sets MiscEnabled immediately rather than waiting for the first InstallState change.
            this.Adjust();
        }

        #region Properties
        /// <summary>
        /// Gets a value indicating whether miscelaneous controls are enabled.
        /// </summary>
        public bool MiscEnabled
        {
            get => miscEnabled;
            set
            {
                // Notifies only on a real change, so repeated Adjust calls stay quiet.
                if (value != miscEnabled)
                {
                    miscEnabled = value;
                    OnPropertyChanged(nameof(MiscEnabled));
                }
            }
        }
        /// <summary>
        /// Gets an PlanModel property.  Contains list of installment options.
        /// </summary>
        public PlanModel PlanModel => planModel;

        #endregion

        #region private methods

        /// <summary>
        /// Detected state RootViewModel property changed callback
        /// </summary>
        /// <param name="sender">An event sender</param>
        /// <param name="e">An event arguments</param>
        private void ChangedRootViewModelEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // Reacts to InstallState, but Adjust evaluates DetectState.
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
            // Enabled only when detection reports the bundle absent; a null root gives false.
            bool tenableState = this.rootViewModel?.DetectState == DetectionState.Absent;
            this.MiscEnabled = tenableState;
        }


        #endregion

    }
}
