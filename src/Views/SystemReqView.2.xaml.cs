namespace Dormerio.Views
{
    using System.Windows.Controls;

    public partial class SystemReqView : WizardPage
    {
        public SystemReqView()
        {
            // Runs after the base constructor has assigned the shared resources this markup uses.
            this.InitializeComponent();
        }
    }
}
