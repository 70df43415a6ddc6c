/*
 * Wizard page code-behind that only initializes its XAML content.
 */
namespace Dormerio.Views
{
  public partial class OptionsView : WizardPage
  {
    #region c'tors

    public OptionsView()
    {
      this.InitializeComponent();
    }
    #endregion
  }
}
