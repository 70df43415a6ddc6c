namespace Dormerio.Views
{
    using System.Windows.Controls;

    public partial class UninstallResultView : WizardPage
    {
        public UninstallResultView()
        {
            // The named result grids are null until this call creates them.
            this.InitializeComponent();
        }
    }
}
