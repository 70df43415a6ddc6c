/*
 * Wizard page code-behind that only initializes its XAML content.
 */
namespace Dormerio.Views
{
  public partial class UpdateView : WizardPage
  {
    #region c'tors

    public UpdateView()
    {
      this.InitializeComponent();
    }
    #endregion
  }
}
