/*
 * Code-behind of a wizard page; all content and behaviour come from its XAML.
 */
namespace Dormerio.Views
{
  /// <summary>
  /// Interaction logic for UninstallResultView.xaml
  /// </summary>
  public partial class UninstallResultView : WizardPage
  {
    #region c'tors

    public UninstallResultView()
    {
      this.InitializeComponent();
    }
    #endregion
  }
}
