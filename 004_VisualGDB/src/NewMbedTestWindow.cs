using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Asks for the group and the name of a new mbed test. mbed builds each folder
/// TESTS/&lt;group&gt;/&lt;test&gt; into one test binary, so the test goes to that folder, in a
/// source file named after the test. Both names must be valid folder names without spaces.
/// </summary>
internal class NewMbedTestWindow : Window
{
	readonly TextBox _Group, _Test;

	/// <summary>
	/// The new test; all fields are null when the window was cancelled.
	/// </summary>
	public struct Result
	{
		public string TestName;
		public string GroupName;

		/// <summary>
		/// The test's folder under TESTS.
		/// </summary>
		public string Subdir => Path.Combine(GroupName, TestName);

		/// <summary>
		/// The name of the test's source file (without the extension).
		/// </summary>
		public string BinaryName => TestName;
	}

	NewMbedTestWindow(string testName, string groupName)
	{
		Title = "New mbed test";
		Width = 400;
		SizeToContent = SizeToContent.Height;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var grid = new Grid { Margin = new Thickness(10) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		_Group = AddField(grid, "Test group:", groupName);
		_Test = AddField(grid, "Test name:", testName);

		Content = FormDialogLayout.Build(grid, (s, e) => Accept());
	}

	static TextBox AddField(Grid grid, string label, string value)
	{
		int row = grid.RowDefinitions.Count;
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		var caption = new Label { Content = label, VerticalAlignment = VerticalAlignment.Center };
		var text = new TextBox { Text = value ?? "", Margin = new Thickness(0, 2, 0, 2) };
		Grid.SetRow(caption, row);
		Grid.SetRow(text, row);
		Grid.SetColumn(text, 1);
		grid.Children.Add(caption);
		grid.Children.Add(text);
		return text;
	}

	static void CheckName(string name, string what)
	{
		if (string.IsNullOrWhiteSpace(name))
			throw new Exception("Please specify the " + what);
		if (name.Contains(" ") || name.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
			throw new Exception("The " + what + " cannot contain spaces or characters that are not allowed in folder names");
	}

	void Accept()
	{
		try
		{
			CheckName(_Group.Text, "test group");
			CheckName(_Test.Text, "test name");
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
			return;
		}

		DialogResult = true;
	}

	/// <summary>
	/// Shows the window with the suggested test name and group (the group of the existing tests,
	/// or "tests").
	/// </summary>
	public static Result Run(string testName, string groupName)
	{
		var window = new NewMbedTestWindow(testName, groupName ?? "tests");
		if (AppHost.ShowDialog(window) != true)
			return default(Result);
		return new Result { GroupName = window._Group.Text.Trim(), TestName = window._Test.Text.Trim() };
	}
}
