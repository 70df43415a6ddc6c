/*
 * Code-behind of a wizard page that does nothing but load its markup.
 */
namespace Dormerio.Views
{
  /// <summary>
  /// Interaction logic for SystemReq.xaml
  /// </summary>
  public partial class SystemReqView : WizardPage
  {
    #region c'tors

    public SystemReqView()
    {
      this.InitializeComponent();
    }
    #endregion
  }
}
