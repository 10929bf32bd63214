/*
 * Shows a modal form with one multiline text box per Arduino settings list, filled one entry per
 * line. ShowSettings builds and runs the form, LinesBox turns each array into text, and Lines
 * turns the edited text back into an array when the user accepts.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Backend.Arduino;

/// <summary>
/// Manage Arduino Settings: edits the global Arduino settings (VisualGDBSettings.Arduino, the ones
/// ArduinoEnvironment.LoadSettings reads): the Arduino data directories (the first one receives
/// new packages), the library directories and the package indexes of other board platforms, one
/// entry a line. OK stores them and saves the settings.
/// </summary>
internal static class ArduinoSettingsHelper
{
	public static void ShowSettings()
	{
		// Throws when no settings are loaded. A missing Arduino section is created and attached at
		// once, so it stays attached even if the user cancels.
		var settings = AppHost.ActionRunner?.Settings ?? throw new InvalidOperationException("The settings are not loaded");
		ArduinoSettings arduino = settings.Arduino ?? (settings.Arduino = new ArduinoSettings());

		using (var form = new DpiAwareForm { Text = "Arduino settings", StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, ClientSize = new System.Drawing.Size(520, 420) })
		{
			var packages = LinesBox(arduino.PackageDirectories);
			var libraries = LinesBox(arduino.LibraryDirectories);
			var indexes = LinesBox(arduino.AdditionalPackageIndexURLs);

			var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
			// Each pass adds an auto-sized label row and a 33% row for its box, giving six rows in
			// the same order as the six controls added below.
			for (int i = 0; i < 3; i++)
			{
				table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				table.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
			}
			table.Controls.Add(new Label { Text = "Arduino data directories (packages are installed into the first one):", AutoSize = true });
			table.Controls.Add(packages);
			table.Controls.Add(new Label { Text = "Library directories:", AutoSize = true });
			table.Controls.Add(libraries);
			table.Controls.Add(new Label { Text = "Additional package index URLs:", AutoSize = true });
			table.Controls.Add(indexes);

			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
			// Right-to-left flow puts the first-added Cancel at the far right, with OK to its
			// left.
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);

			var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
			panel.Controls.Add(table);
			// WinForms docks the later-added control first, so the buttons take the bottom strip
			// before the table fills the rest.
			panel.Controls.Add(buttons);
			form.Controls.Add(panel);
			form.AcceptButton = ok;
			form.CancelButton = cancel;

			// Cancel or close drops every edit and saves nothing.
			if (form.ShowDialogTracked() != DialogResult.OK)
				return;

			arduino.PackageDirectories = Lines(packages);
			arduino.LibraryDirectories = Lines(libraries);
			arduino.AdditionalPackageIndexURLs = Lines(indexes);
			settings.Save();
		}
	}

	/// <summary>
	/// A null array gives an empty box.
	/// </summary>
	static TextBox LinesBox(string[] lines) => new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = string.Join(Environment.NewLine, lines ?? new string[0]) };

	/// <summary>
	/// Each line is trimmed and blank lines are dropped, so "  COM3 ", "", " x" becomes ["COM3",
	/// "x"].
	/// </summary>
	static string[] Lines(TextBox box) => box.Lines.Select(l => l.Trim()).Where(l => l != "").ToArray();
}
