/*
 * Code-behind of the system requirements page: runs the hidden system test once the page shows and
 * lists its "Status:Requirement" lines.
 */
namespace Dormerio.Views
{
  using System.Linq;
  using System.Threading.Tasks;
  using System.Windows;
  using Dormerio.Enums;

  /// <summary>
  /// Interaction logic for SystemReqView.xaml
  /// </summary>
  public partial class SystemReqView : WizardPage
  {
    #region c'tors

    public SystemReqView()
    {
      this.InitializeComponent();
      this.Loaded += this.HandleLoaded;
    }
    #endregion

    private async void HandleLoaded(object sender, RoutedEventArgs e)
    {
      this.Loaded -= this.HandleLoaded;
      var sysTest = ServiceProvider.SysTestModel;
      var lines = await Task.Run(() => sysTest.RunSystestHidden());
      this.results.ItemsSource = lines.Select(line => line.Split(new[] { ':' }, 2)).ToList();
      // A test that passed, or only warned, lets the setup go on; otherwise only the check box does.
      if (ServiceProvider.LocalMachine.GetSysTestResult() >= SysTest.Cancel)
      {
        this.continueAnyway.IsChecked = true;
        this.continueAnyway.Visibility = Visibility.Collapsed;
      }
    }

    private void HandleStartSystest(object sender, RoutedEventArgs e)
    {
      ServiceProvider.SysTestModel.RunSystestWindow();
    }
  }
}
