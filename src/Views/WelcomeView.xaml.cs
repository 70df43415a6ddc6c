/*
 * Code-behind of a wizard page whose constructor only loads its XAML.
 */
namespace Dormerio.Views
{
  /// <summary>
  /// Interaction logic for WelcomeView.xaml
  /// </summary>
  public partial class WelcomeView : WizardPage
  {
    #region c'tors

    public WelcomeView()
    {
      this.InitializeComponent();
    }
    #endregion
  }
}
