namespace Dormerio.Views
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class UpdateView : WizardPage
    {
        public UpdateView()
        {
            // The Update and Downgrade grids exist only after this call returns.
            this.InitializeComponent();
        }
    }
}
