/*
 * A modal yes/no window. Show sets the caption and message, blocks in ShowDialog, and maps the
 * result to a MessageBoxResult.
 */
using System.Windows;

namespace Dormerio.Dialogs
{
	/// <summary>
	/// Interaction logic for YesNoDialog.xaml
	/// </summary>
	public partial class YesNoDialog : Window
	{

		public YesNoDialog()
		{
			// Assigned before InitializeComponent so the XAML can resolve these resources while it
			// loads.
			Resources = ResourceHelper?.Resources;
			InitializeComponent();
		}

		private Helper.ResourceHelper ResourceHelper => ServiceProvider.Current?.GetService<Helper.ResourceHelper>(Contracts.ErrorAction.Exception);

		public MessageBoxResult Show(string message, string caption)
		{
			// Centres the window on its owner when one is set, and on the screen otherwise.
			WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
			Part_Caption.Text = caption;
			Part_Message.Text = message;
			bool? dialogResult = ShowDialog();

			// Anything other than a Yes click, including closing from the title bar, returns No.
			return dialogResult == true ? MessageBoxResult.Yes : MessageBoxResult.No;
		}

		private void HandleYesClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void HandleNoClick(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}
	}
}
