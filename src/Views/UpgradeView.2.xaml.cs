namespace Dormerio.Views
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class UpgradeView : WizardPage
    {
        public UpgradeView()
        {
            // The three option radio buttons are created here, not before.
            this.InitializeComponent();
        }
    }
}
