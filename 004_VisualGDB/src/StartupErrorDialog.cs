using System.Text;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// The report of an Android debug launch that failed: the error, then the errors met while
/// gdbserver started, the launcher's log and gdb's log, as one text that can be copied.
/// </summary>
internal class StartupErrorDialog : Window
{
	public StartupErrorDialog(LaunchDiagnostics.Report report)
	{
		Title = "Failed to start debugging";
		Width = 800;
		Height = 600;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		var text = new StringBuilder();
		if (report.Error != null)
			text.AppendLine(report.Error.Message).AppendLine();
		AppendSection(text, "Errors", report.Errors);
		AppendSection(text, "Launch log", report.Output);
		AppendSection(text, "GDB log", report.GdbLog);

		var box = new TextBox
		{
			Text = text.ToString(),
			IsReadOnly = true,
			FontFamily = new System.Windows.Media.FontFamily("Consolas"),
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
		};
		var close = new Button { Content = "Close", IsCancel = true, IsDefault = true, MinWidth = 75, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 5, 0, 0) };
		close.Click += (s, e) => Close();

		var panel = new DockPanel { Margin = new Thickness(10) };
		DockPanel.SetDock(close, Dock.Bottom);
		panel.Children.Add(close);
		panel.Children.Add(box);
		Content = panel;
	}

	static void AppendSection(StringBuilder text, string title, System.Collections.Generic.List<string> lines)
	{
		if (lines == null || lines.Count == 0)
			return;
		text.AppendLine("---- " + title + " ----");
		foreach (var line in lines)
			text.AppendLine(line);
		text.AppendLine();
	}
}
