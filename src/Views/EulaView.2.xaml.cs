namespace Dormerio.Views
{
    /// <summary>
    /// <para><see cref="EulaView" />.</para>
    /// <para>Interaction logic for EulaView.xaml.</para>
    /// </summary>
    public partial class EulaView : WizardPage
    {
        /// <summary>
        /// Parameterless so reflection or XAML can create the page without arguments.
        /// </summary>
        public EulaView()
        {
            this.InitializeComponent();
        }
    }
}
