using Dormerio.Models;
using System.Windows;
using System.Windows.Controls;

namespace Dormerio.Views
{
    /// <summary>
    /// <para><see cref="OptionsView"/>.</para>
    /// <para>Interaction logic for OptionsView.xaml.</para>
    /// </summary>
    public partial class OptionsView : WizardPage
    {
        /// <summary>
        /// Parameterless so the page can be created through Activator.CreateInstance from a step's
        /// view type.
        /// </summary>
        public OptionsView()
        {
            InitializeComponent();
        }
    }
}
