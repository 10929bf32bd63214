using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Shown when GDB failed to start a debugging session: the error GDB reported and the log of the
/// session that led to it (introduced by logMarker), with a link to the help page on the failure
/// and any further hints.
/// </summary>
public class StartErrorDialog : DpiAwareForm
{
	public StartErrorDialog(string title, string header, string errorText, string logMarker, string[] logLines, string helpUrl, string[] hints)
	{
		Text = title;
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		MinimizeBox = false;
		Size = new Size(640, 480);

		var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(8) };
		layout.Controls.Add(new Label { Text = header, AutoSize = true });
		layout.Controls.Add(new TextBox { Text = errorText, ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, Height = 60, ScrollBars = ScrollBars.Vertical });

		var log = new[] { logMarker }.Concat(logLines ?? new string[0]).Where(l => l != null);
		layout.Controls.Add(new TextBox { Text = string.Join(Environment.NewLine, log), ReadOnly = true, Multiline = true, WordWrap = false, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, Font = new Font(FontFamily.GenericMonospace, 9) });
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

		foreach (var hint in hints ?? new string[0])
			layout.Controls.Add(new Label { Text = hint, AutoSize = true });

		if (!string.IsNullOrEmpty(helpUrl))
		{
			var link = new LinkLabel { Text = "Troubleshooting help: " + helpUrl, AutoSize = true };
			link.LinkClicked += (s, e) => Process.Start(helpUrl);
			layout.Controls.Add(link);
		}

		var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
		layout.Controls.Add(close);
		AcceptButton = close;
		CancelButton = close;
		Controls.Add(layout);
	}
}
