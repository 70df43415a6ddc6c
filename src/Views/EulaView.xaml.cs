/*
 * Code-behind of a wizard page that catches hyperlink navigation from its markup. Only absolute
 * http and https links are passed to the installer service to open, and every link is marked
 * handled.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using Dormerio.Contracts;

namespace Dormerio.Views
{
  /// <summary>
  /// Interaction logic for EulaView.xaml
  /// </summary>
  public partial class EulaView : WizardPage
  {
    #region c'tors

    public EulaView()
    {
      InitializeComponent();
    }
    #endregion

    private void HandleEulaRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
      // Relative links and other schemes, such as file or mailto, are ignored.
      if (e.Uri != null && e.Uri.IsAbsoluteUri && (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps))
      {
        ServiceProvider.IInstaller.LaunchUrl(e.Uri.AbsoluteUri);
      }

      // The event is marked handled even when nothing was opened, so the page never navigates by
      // itself.
      e.Handled = true;
    }
  }
}
