// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog (not served here): lets the user pick a folder through WinForms' FolderBrowserDialog.
namespace Ookii.Dialogs.Wpf
{
    using System;
    using System.Windows.Forms;

    public class VistaFolderBrowserDialog
    {
        /// <summary>Only one folder can be chosen; the setting is kept for the callers that set it.</summary>
        public bool Multiselect { get; set; }

        /// <summary>The WinForms dialog offers file system folders only, whatever this holds.</summary>
        public bool AllowNonStoragePlaces { get; set; }

        /// <summary>The folder the dialog starts at, and after OK the folder chosen.</summary>
        public string SelectedPath { get; set; }

        /// <summary>Shows the dialog modal to the window with this handle (none when zero).</summary>
        /// <returns>True when the user chose a folder.</returns>
        public bool ShowDialog(IntPtr owner)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = this.SelectedPath ?? string.Empty })
            {
                DialogResult result = owner == IntPtr.Zero ? dialog.ShowDialog() : dialog.ShowDialog(new OwnerWindow(owner));
                if (result != DialogResult.OK)
                {
                    return false;
                }

                this.SelectedPath = dialog.SelectedPath;
                return true;
            }
        }

        private sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle) => this.Handle = handle;

            public IntPtr Handle { get; }
        }
    }
}
