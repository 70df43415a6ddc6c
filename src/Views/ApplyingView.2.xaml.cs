using System.Windows.Controls;

namespace Dormerio.Views
{
    /// <summary>
    /// <para><see cref="ApplyingView"/> contains installation progress data binding.</para>
    /// <para>Interaction logic for ApplyingView.xaml.</para>
    /// </summary>
    public partial class ApplyingView : WizardPage
    {
        /// <summary>
        /// Must stay parameterless so the page can be created through Activator.CreateInstance from
        /// a step's view type.
        /// </summary>
        public ApplyingView()
        {
            InitializeComponent();
        }
    }
}
