/*
 * Wizard page code-behind with no logic beyond loading its XAML markup.
 */
namespace Dormerio.Views
{
  /// <summary>
  /// Interaction logic for ResultView.xaml
  /// </summary>
  public partial class ResultView : WizardPage
  {
    #region c'tors

    public ResultView()
    {
      this.InitializeComponent();
    }
    #endregion
  }
}
