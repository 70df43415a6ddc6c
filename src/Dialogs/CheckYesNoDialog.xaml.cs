/*
 * A modal window with a checkbox and two buttons. Show fills in the caption, the checkbox text and
 * the button labels, then blocks in ShowDialog. It returns Yes only when the Yes button set
 * DialogResult to true. Resources come from a service-provided ResourceHelper and are assigned
 * before InitializeComponent, so the XAML can resolve them while it loads.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dormerio.Dialogs
{
	/// <summary>
	/// Interaction logic for CheckYesNoDialog.xaml
	/// </summary>
	public partial class CheckYesNoDialog : Window
	{

		public CheckYesNoDialog()
		{
			Resources = ResourceHelper?.Resources;
			InitializeComponent();
		}

		/// <summary>
		/// Resolved again on every access rather than cached.
		/// </summary>
		private Helper.ResourceHelper ResourceHelper => ServiceProvider.Current?.GetService<Helper.ResourceHelper>(Contracts.ErrorAction.Exception);

		public MessageBoxResult Show(string message, string caption, string check, bool update)
		{
			WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
			Part_Caption.Text = caption;

			// set the checkbox default value and text before showing the window.
			Part_Check.IsChecked=false;
			Part_Check.Content = check;
			// The update flag picks the Yes label: Btn_Update when true, Txt_Upgrade otherwise.
			Part_Yes.Content = update ? Properties.Resources.Btn_Update : Properties.Resources.Txt_Upgrade;
			Part_No.Content = Properties.Resources.Txt_Cancel;

			// Refuse a message that differs from the original content.
			if (message != Properties.Resources.ShoutText)
			{
				// Thrown before ShowDialog, so the window is never shown when the message differs
				// from ShoutText. The message text itself is never displayed.
				throw new Exception("Sorry, there is a hack!");
			}

			bool? dialogResult = ShowDialog();

			// Closing from the title bar leaves DialogResult null, which maps to No.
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
