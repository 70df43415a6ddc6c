/*
 * Base class of every wizard page; on construction each page takes its resource dictionary from a
 * ResourceHelper service.
 */
using System.Windows.Controls;

namespace Dormerio.Views
{
	public class WizardPage : UserControl
	{
    public WizardPage() : base()
    {
      // If no current ServiceProvider exists, the null-conditional chain yields null and the page
      // gets no resources.
      this.Resources = ResourceHelper?.Resources;
    }

    Dormerio.Helper.ResourceHelper ResourceHelper
    {
      get { return ServiceProvider.Current?.GetService<Dormerio.Helper.ResourceHelper>(Dormerio.Contracts.ErrorAction.Null); }
    }
  }
}
