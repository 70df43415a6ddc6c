namespace Dormerio.Views
{
    using System.Windows.Controls;
    using Dormerio.Contracts;
    using Dormerio.Helper;

    /// <summary>
    /// Base class for pages shown in the wizard UI.
    /// </summary>
    public class WizardPage : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WizardPage"/> class.
        /// </summary>
        public WizardPage() =>
            this.Resources = this.ResourceHelper?.Resources;

        /// <summary>
        /// Gets the resource helper.
        /// </summary>
        private ResourceHelper ResourceHelper => ServiceProvider.Current?.GetService<ResourceHelper>(ErrorAction.Null);
    }
}
