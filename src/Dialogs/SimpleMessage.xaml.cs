/*
 * Shows a caption and a message in a window, using the shared ResourceHelper resources when they
 * are available.
 */
using System.Windows;

namespace Dormerio.Dialogs
{
    /// <summary>
    /// Interaction logic for SimpleMessage.xaml
    /// </summary>
    public partial class SimpleMessage : Window
    {
        public SimpleMessage(string message, string caption)
        {
            var resourceHelper = ServiceProvider.Current?.GetService<Helper.ResourceHelper>(Contracts.ErrorAction.Exception);
            // The window's own resources are replaced only when the helper provides a dictionary.
            if (resourceHelper?.Resources != null)
            {
                Resources = resourceHelper.Resources;
            }

            InitializeComponent();

            Part_Caption.Text = caption;
            Part_Message.Text = message;
        }
    }
}
