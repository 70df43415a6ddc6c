/*
 * Code-behind of a wizard page that has no logic beyond InitializeComponent.
 */
namespace Dormerio.Views
{
  /// <summary>
  /// Interaction logic for UpgradeView.xaml
  /// </summary>
  public partial class UpgradeView : WizardPage
  {
    #region c'tors

    public UpgradeView()
    {
      InitializeComponent();
    }
    #endregion
  }
}
