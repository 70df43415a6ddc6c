using System.Windows;
using System.Windows.Controls;

namespace Dormerio.Views
{
    /// <summary>
    ///   <para><see cref="ModifyView"/>.</para>
    ///   <para>Interaction logic for ModifyView.xaml.</para>
    /// </summary>
    public partial class ModifyView : WizardPage
    {
        /// <summary>
        /// Must stay parameterless so the page can be created by type through
        /// Activator.CreateInstance.
        /// </summary>
        public ModifyView()
        {
            InitializeComponent();
        }
    }
}
