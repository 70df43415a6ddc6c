/*
 * Lets the user pick one file from a directory in a Windows Forms list. Run builds the form and
 * blocks inside Application.Run until the form closes. It then reads the choice from the static
 * selection field, which the OK and Cancel handlers write. Because that field is static, every
 * form and every call to Run share it.
 */
using System.IO;

namespace Dormerio.Dialogs
{
	//Should really do this with wpf, hah!
	public class FileSelectBox : System.Windows.Forms.Form
	{
		/// <summary>
		/// Reset to null by Run before each form is shown. OK writes the chosen FileInfo here, and
		/// Cancel writes null.
		/// </summary>
		static FileInfo selection;

		public FileSelectBox(FileInfo[] fis)
		{
			{
				Size = new System.Drawing.Size(250, 230);

				System.Windows.Forms.ListBox listbox = new System.Windows.Forms.ListBox();
				foreach (FileInfo fi in fis)
				{
					listbox.Items.Add(fi);
				} listbox.Size = new System.Drawing.Size(200, 100); listbox.Location = new System.Drawing.Point(10, 30);
				Controls.Add(listbox);
				// Stores null when OK is pressed with no row selected, so Run returns null.
				System.Windows.Forms.Button okButton = new System.Windows.Forms.Button(); okButton.Text = "OK"; okButton.Location = new System.Drawing.Point(10, 140); okButton.Click += delegate { selection = listbox.SelectedItem as FileInfo; Close(); };
				Controls.Add(okButton);
				System.Windows.Forms.Button cancelButton = new System.Windows.Forms.Button(); cancelButton.Text = "Cancel"; cancelButton.Location = new System.Drawing.Point(100, 140); cancelButton.Click += delegate { selection = null; Close(); };
				Controls.Add(cancelButton);
			}
		}

		public static FileInfo Run(string path)
		{
			Models.EngineModel eng = ServiceProvider.EngineModel;
			DirectoryInfo di = new DirectoryInfo(path);
			// Returns null without showing anything when the directory does not exist or the
			// engine model's ShowUi is false.
			if (di.Exists && eng.ShowUi)
			{
				// Only files directly in this directory are listed, not those in subdirectories.
				FileInfo[] fis = di.GetFiles();
				FileInfo fi = null;
				// An empty directory returns null without opening the form.
				if (fis.Length > 0)
				{
					// Blocks the calling thread in a Windows Forms message loop until the form
					// closes; closing it from the title bar leaves no selection.
					selection = null;
					System.Windows.Forms.Application.Run(new FileSelectBox(fis));
					if (selection != null)
					{
						fi = selection;
					}
				} return fi;
			} return null;
		}
	}
}
