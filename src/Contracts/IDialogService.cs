/*
 * Window and dialog contract: it shows modal windows, folder pickers and message boxes (yes/no and
 * with a check box), manages one non-modal window at a time, and provides the active window
 * handle.
 */
namespace Dormerio.Contracts
{
   using System;
   using System.Windows;
   using Dormerio.Helper;
   using Ookii.Dialogs.Wpf;

   public interface IDialogService
   {
      /// <returns>Handle of the active window.</returns>
      IntPtr GetWindowHandle();
      bool? ShowDialog(Window window);
      bool ShowDialog(VistaFolderBrowserDialog folderBrowserDialog);
      MessageBoxResult ShowMessageBox(
         string message,
         string caption = "",
         MessageBoxButton buttons = MessageBoxButton.OK,
         MessageBoxImage icon = MessageBoxImage.None);
      MessageBoxResult ShowYesNoDialog(string message, string caption);
      MessageBoxResult ShowCheckYesNoDialog(string message, string caption, string check, bool update);
      void ShowNonModal(Window w);
      void CloseCurrentNonModal();
   }
}
