using System.Diagnostics;
using System.Windows.Forms;
using BSPEngine;
using VisualTTY;

/// <summary>
/// Opens files that the user asks to see with the program the system has for them, and the
/// dialog that edits a stored SSH host.
/// </summary>
public static class TempFileCleaner
{
	public static void OpenFile(string fileName)
	{
		Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
	}

	/// <summary>
	/// The window that owns the dialogs opened from the IDE's settings windows; null for none.
	/// </summary>
	public static IWin32Window OwnerWindow;

	public class ConnectionEditResult
	{
		public bool Accepted;
		public SSHConnectionSettings EditedConnection;
	}

	/// <summary>
	/// Lets the user edit a stored SSH host (host, user, authentication, proxy and the other
	/// connection options) in a dialog. The edit is made on a copy: EditedConnection is that copy,
	/// kept in the same file as the original, and the original is unchanged when the dialog is
	/// cancelled.
	/// </summary>
	public static ConnectionEditResult EditConnection(IWin32Window owner, SSHConnectionSettings connection, string title, string message)
	{
		var copy = XmlTools.LoadObjectFromString<SSHConnectionSettings>(XmlTools.SaveObjectToString(connection));
		copy.FileName = connection.FileName;
		copy.SaveCallback = connection.SaveCallback;

		using (var form = new Form { Text = title ?? "Edit SSH Connection", Width = 480, Height = 480, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
		{
			var grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = copy, ToolbarVisible = false };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);
			form.Controls.Add(grid);
			if (message != null)
				form.Controls.Add(new Label { Dock = DockStyle.Top, Text = message, AutoSize = true });
			form.Controls.Add(buttons);
			form.AcceptButton = ok;
			form.CancelButton = cancel;

			bool accepted = form.ShowDialog(owner) == DialogResult.OK;
			return new ConnectionEditResult { Accepted = accepted, EditedConnection = accepted ? copy : connection };
		}
	}
}
