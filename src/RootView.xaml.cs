/*
 * Window that receives its view model and a dialog service, and shows its overlay element while
 * the service reports that a dialog is showing. It subscribes to the service's change event in the
 * constructor and unsubscribes when the window closes.
 */
namespace Dormerio
{
    using System.Windows;
    using System.Windows.Controls;
    using Dormerio.Services;
    using Dormerio.ViewModels;

    /// <summary>
    /// Interaction logic for RootView.xaml
    /// </summary>
    public partial class RootView : Window
    {
        private DialogService dialogService;

        public RootView(RootViewModel viewModel, DialogService dialogService)
        {
            this.dialogService = dialogService;
            this.DataContext = viewModel;

            if (this.dialogService != null)
            {
                // With a null dialog service nothing is subscribed, and the overlay keeps the
                // visibility set in XAML.
                this.dialogService.IsShowingDialogChanged += this.HandleShowingDialog;
            }

            this.InitializeComponent();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            if (this.dialogService != null)
            {
                this.dialogService.IsShowingDialogChanged -= this.HandleShowingDialog;
            }

            // Clearing the field makes any later ChangeVisibility call collapse the overlay
            // instead of reading the released service.
            this.dialogService = null;

            base.OnClosed(e);
        }

        private void HandleShowingDialog(object sender, System.EventArgs e)
        {
            // When the event arrives off the UI thread, the change is marshalled to the window's
            // dispatcher with a blocking Invoke.
            if (this.Dispatcher.CheckAccess())
            {
                this.ChangeVisibility();
            }
            else
            {
                this.Dispatcher.Invoke(() => this.ChangeVisibility());
            }
        }

        private void ChangeVisibility()
        {
            this.PART_Overlay.Visibility = (this.dialogService?.IsShowingDialog ?? false) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
