namespace Dormerio.Views
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;

    public partial class WelcomeView : WizardPage
    {
        public WelcomeView()
        {
            // The base constructor has already set Resources, and this then loads the markup.
            this.InitializeComponent();
        }
    }
}
