/*
 * Code-behind of a wizard page whose only logic is loading its markup.
 */
namespace Dormerio.Views
{
  /// <summary>
  /// Interaction logic for ModifyView.xaml
  /// </summary>
  public partial class ModifyView : WizardPage
  {
    #region c'tors

    public ModifyView()
    {
      this.InitializeComponent();
    }
    #endregion
  }
}
