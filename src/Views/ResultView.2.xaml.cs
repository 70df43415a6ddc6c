using System.Windows;
using System.Windows.Controls;

namespace Dormerio.Views
{
    /// <summary>
    /// <para><see cref="ResultView"/>.</para>
    /// <para>Interaction logic for ResultView.xaml.</para>
    /// </summary>
    public partial class ResultView : WizardPage
    {
        /// <summary>
        /// Must stay parameterless so the page can be created by type without arguments.
        /// </summary>
        public ResultView()
        {
            this.InitializeComponent();
        }
    }
}
