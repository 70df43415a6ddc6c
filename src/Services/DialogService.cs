/*
 * Shows the application's modal windows, message boxes, yes/no dialogs, folder pickers and one
 * non-modal window. Each is attached to the main window given to RegisterMainWindow, and the work
 * runs on that window's dispatcher thread when the caller is on another thread. IsShowingDialog is
 * set to true while a dialog is up and reset in a finally block, so IsShowingDialogChanged
 * listeners see it return to false even when showing throws. The non-modal window differs: the
 * flag stays set until CloseCurrentNonModal runs. Before RegisterMainWindow is called, dialogs
 * appear without an owner.
 */
using Dormerio.Contracts;
using Dormerio.Helper;
using Ookii.Dialogs.Wpf;
using Dormerio.Dialogs;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Dormerio.Services
{
	public class DialogService : IDialogService
	{
		private bool isShowingDialog;
		/// <summary>
		/// Set by RegisterMainWindow; while null, dialogs open unowned and GetWindowHandle returns
		/// IntPtr.Zero.
		/// </summary>
		private Window Owner { get; set; }

		public event EventHandler IsShowingDialogChanged;
		public bool IsShowingDialog
		{
			get { return isShowingDialog; }
			set
			{
				// Raises IsShowingDialogChanged on every assignment, even when the value is
				// unchanged, so each dialog produces a true event followed by a false event.
				isShowingDialog = value;
				IsShowingDialogChanged?.Invoke(this, new EventArgs());
			}
		}

		public void RegisterMainWindow(Window window)
		{
			Owner = window;
		}

		public IntPtr GetWindowHandle()
		{
			IntPtr handle = IntPtr.Zero;
			// EnsureHandle creates the native handle if the owner has not been shown yet; off the
			// owner's thread the call is marshalled there with a blocking Invoke.
			if (Owner?.Dispatcher != null)
			{
				if (Owner.Dispatcher.CheckAccess())
				{
					handle = new WindowInteropHelper(Owner).EnsureHandle();
				}
				else
				{
					return Owner.Dispatcher.Invoke(() => new WindowInteropHelper(Owner).EnsureHandle());
				}
			}
			return handle;
		}

		public bool? ShowDialog(Window window)
		{
			try
			{
				IsShowingDialog = true;
				window.Owner = Owner;
				// Blocks until the window closes and returns its DialogResult.
				return window.ShowDialog();
			}
			finally
			{
				IsShowingDialog = false;
			}
		}
		public bool ShowDialog(VistaFolderBrowserDialog folderBrowserDialog)
		{
			try
			{
				IsShowingDialog = true;
				// The folder picker is parented to the main window's native handle, or to none
				// when GetWindowHandle returns IntPtr.Zero.
				return folderBrowserDialog.ShowDialog(GetWindowHandle());
			}
			finally
			{
				IsShowingDialog = false;
			}
		}

		public MessageBoxResult ShowMessageBox(string message, string caption = "", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
		{
			try
			{
				IsShowingDialog = true;
				if (Owner == null)
				{
					return MessageBox.Show(message, caption, buttons, icon);
				}
				var dispatcher = Owner.Dispatcher;
				if (dispatcher.CheckAccess())
				{
					return MessageBox.Show(Owner, message, caption, buttons, icon);
				}
				else
				{
					// Invoke waits for the box to close, so the flag is not reset before the user
					// answers.
					return dispatcher.Invoke(() => MessageBox.Show(Owner, message, caption, buttons, icon));
				}
			}
			finally
			{
				IsShowingDialog = false;
			}
		}

		public MessageBoxResult ShowYesNoDialog(string message, string caption = "")
		{
			try
			{
				IsShowingDialog = true;
				// The dialog is created, given its owner and shown on the owner's thread, because a
				// WPF window can only be used on the thread that created it.
				Func<MessageBoxResult> show = () =>
				{
					var dialog = new YesNoDialog();
					dialog.Owner = Owner;
					return dialog.Show(message, caption);
				};
				if (Owner == null)
				{
					return show();
				}
				var dispatcher = Owner.Dispatcher;
				if (dispatcher.CheckAccess())
				{
					return show();
				}
				else
				{
					return dispatcher.Invoke(show);
				}
			}
			finally
			{
				IsShowingDialog = false;
			}
		}

		public MessageBoxResult ShowCheckYesNoDialog(string message, string caption, string check, bool update)
		{
			try
			{
				IsShowingDialog = true;
				// Follows the same pattern as ShowYesNoDialog; the check and update arguments go
				// unchanged to the dialog's Show.
				Func<MessageBoxResult> show = () =>
				{
					var dialog = new CheckYesNoDialog();
					dialog.Owner = Owner;
					return dialog.Show(message, caption, check, update);
				};
				if (Owner == null)
				{
					return show();
				}
				var dispatcher = Owner.Dispatcher;
				if (dispatcher.CheckAccess())
				{
					return show();
				}
				else
				{
					return dispatcher.Invoke(show);
				}
			}
			finally
			{
				IsShowingDialog = false;
			}
		}

		private Window nonModal = null;
		public void ShowNonModal(Window w)
		{
			// Show returns at once, so the flag is left true here and cleared only by
			// CloseCurrentNonModal.
			IsShowingDialog = true;
			// Only the latest window is kept; a second call replaces the reference, and
			// CloseCurrentNonModal then closes only that one.
			nonModal = w;
			if (Owner == null)
			{
				nonModal.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				nonModal.Show();
				return;
			}
			var dispatcher = Owner.Dispatcher;
			// The Owner and start location are set on the owner's thread, where the window is shown.
			Action show = () =>
			{
				w.Owner = Owner;
				w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				w.Show();
			};

			if (dispatcher.CheckAccess())
			{
				show();
			}
			else
			{
				dispatcher.Invoke(show);
			}
		}

		public void CloseCurrentNonModal()
		{
			// Clears the flag even when no non-modal window is tracked.
			IsShowingDialog = false;
			if (nonModal != null)
			{
				nonModal.Close();
				nonModal = null;
			}
		}
	}
}
