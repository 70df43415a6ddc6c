/*
 * Code-behind of a wizard page; its constructor only loads the XAML-defined layout.
 */
namespace Dormerio.Views
{
  /// <summary>
  /// Interaction logic for RepairMsiVersionView.xaml
  /// </summary>
  public partial class RepairMsiVersionView : WizardPage
  {
    #region c'tors

    public RepairMsiVersionView()
    {
      this.InitializeComponent();
    }
    #endregion
  }
}
