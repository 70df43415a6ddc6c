/*
 * Code-behind of a wizard page that only loads its XAML-defined content.
 */
using System.Windows.Controls;
using Dormerio.Enums;

namespace Dormerio.Views
{
  public partial class ApplyingView : WizardPage
  {
    #region c'tors

    public ApplyingView()
    {
      this.InitializeComponent();
    }
    #endregion
  }
}
